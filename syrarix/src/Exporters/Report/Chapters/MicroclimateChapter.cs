/*
 * Builds the microclimate chapter of a report as a fixed sequence of layout pages drawn into a
 * Rhino document. Emit does nothing unless the chapter is included. Otherwise it hands one draw
 * callback per page to the report context in this order: two intro pages, key statistics,
 * suggested interventions, two comparative-analysis pages, a top-view and a perspective page for
 * each thermal card, and then the design-relevance pair. The key-statistics and comparison text
 * comes from global settings; the comparison counts comfortable days in hourly weather under four
 * sun and wind scenarios. Chart paths and results captured at construction feed the static draw
 * methods, which place text, images and lines through the shared page layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>Microclimate chapter: Intro A + Intro B + key statistics +
/// suggested interventions + comparative analysis and thermal-comfort pages +
/// design-relevance pair.</summary>
internal sealed class MicroclimateChapter : IReportChapter
{
    /// <summary>
    /// Supplies the UTCI gradient that each thermal-comfort page passes to its rail legend.
    /// </summary>
    private readonly WindManager _windManager;
    /// <summary>
    /// The yearly chart goes to the key-statistics page. The four stress charts go to comparative
    /// page B in baseline, no-sun, no-wind and full-protection order.
    /// </summary>
    private readonly string _utciYearlyLinearPath;
    private readonly string _utciStressSunWindPath;
    private readonly string _utciStressShadeWindPath;
    private readonly string _utciStressSunShelteredPath;
    private readonly string _utciStressShadeShelteredPath;
    /// <summary>
    /// Holds the thermal cards and the five design-relevance images that Emit reads when it builds
    /// its callbacks.
    /// </summary>
    private readonly MicroclimateResults _results;

    /// <summary>
    /// When false, Emit adds no pages and RequiredAnalyses is empty.
    /// </summary>
    public bool Included { get; }

    /// <summary>
    /// Each read returns a new array, which names the microclimate analysis only while the chapter
    /// is included.
    /// </summary>
    public IReadOnlyList<AnalysisKind> RequiredAnalyses
        => Included ? new[] { AnalysisKind.Microclimate } : Array.Empty<AnalysisKind>();

    /// <summary>Active intervention IDs for the Suggested Interventions page.</summary>
    private IReadOnlyList<int> _interventionIds = DefaultInterventionIds;

    /// <summary>
    /// The order of the IDs is the slot order on the Suggested Interventions page. The backing
    /// field starts from the static defaults, which are initialised before any instance exists.
    /// </summary>
    internal IReadOnlyList<int> InterventionIds
    {
        get => _interventionIds;
        // Only a list of exactly six IDs is kept. Null or any other count falls back to the
        // defaults, so the page always receives six slots; assigning five IDs, for example, leaves
        // the defaults in place.
        set => _interventionIds = value is { Count: 6 } ? value : DefaultInterventionIds;
    }

    /// <summary>Default 6 intervention IDs in slot order.</summary>
    private static readonly int[] DefaultInterventionIds =
    {
        27, 25, 33,
        30, 22, 23,
    };

    /// <summary>
    /// Only stores its arguments; nothing is validated or read here, and paths are first used when
    /// the pages draw.
    /// </summary>
    public MicroclimateChapter(
        bool included,
        WindManager windManager,
        string utciYearlyLinearPath,
        string utciStressSunWindPath,
        string utciStressShadeWindPath,
        string utciStressSunShelteredPath,
        string utciStressShadeShelteredPath,
        MicroclimateResults results)
    {
        Included = included;
        _windManager = windManager;
        _utciYearlyLinearPath = utciYearlyLinearPath;
        _utciStressSunWindPath = utciStressSunWindPath;
        _utciStressShadeWindPath = utciStressShadeWindPath;
        _utciStressSunShelteredPath = utciStressSunShelteredPath;
        _utciStressShadeShelteredPath = utciStressShadeShelteredPath;
        _results = results;
    }

    public void Emit(ReportContext ctx)
    {
        // Returning here means an excluded chapter contributes no pages at all.
        if (!Included) return;

        // Context values and fields are copied into locals, which the page lambdas below capture
        // instead of going back to the context or the instance.
        var doc = ctx.Doc;
        var pageLayout = ctx.PageLayout;
        var blackAttributes = ctx.Black;
        var lineAttributes = ctx.Line;
        var thermalCards = _results.ThermalCards;
        // Any design-relevance result may be null. Each is read below with null-conditional
        // access, which gives a null image path or a fallback date label.
        var mcDrEquinoxNormal = _results.McDrEquinoxNormal;
        var mcDrWinterRotated = _results.McDrWinterRotated;
        var mcDrSummerNormal = _results.McDrSummerNormal;
        var mcDrHottestTop = _results.McDrHottestTop;
        var mcDrColdestTop = _results.McDrColdestTop;
        var windManager = _windManager;
        var utciYearlyLinearPath = _utciYearlyLinearPath;
        var utciStressSunWindPath = _utciStressSunWindPath;
        var utciStressShadeWindPath = _utciStressShadeWindPath;
        var utciStressSunShelteredPath = _utciStressSunShelteredPath;
        var utciStressShadeShelteredPath = _utciStressShadeShelteredPath;

        void EmitPage(Action<Point3d, int> draw) => ctx.EmitPage(draw);

        void AlignVerso() => ctx.AlignVerso();

        // Emits one section in a fixed order: intro A, intro B, key statistics and suggested
        // interventions as single pages, then whatever emitAnalyses adds, then the
        // design-relevance pair. Only the sign of designRelevancePages matters here; any positive
        // value emits exactly two pages.
        void EmitSection(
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

            // AlignVerso runs before the pair, so any page alignment the context applies decides
            // where design-relevance page A lands.
            if (designRelevancePages > 0)
            {
                AlignVerso();
                EmitPage(designRelevanceA);
                EmitPage(designRelevanceB);
            }
        }

        // Emits comparative pages A and B, then two pages per thermal card (top view, then
        // perspective). Three cards give 2 + 3 × 2 = 8 pages; with no cards only the two
        // comparative pages appear.
        void EmitAnalyses()
        {
            // The comparison content is rebuilt inside each page callback, so pages A and B each
            // recount comfortable days from the current global hourly weather.
            EmitPage((po, ps) => DrawComparativeMicroclimateAnalysisPageA(
                doc, po, pageLayout, ps,
                BuildComparativeMicroclimateContent(),
                blackAttributes, blackAttributes, lineAttributes, blackAttributes));

            EmitPage((po, ps) => DrawComparativeMicroclimateAnalysisPageB(
                doc, po, pageLayout, ps,
                utciStressSunWindPath, utciStressShadeWindPath,
                utciStressSunShelteredPath, utciStressShadeShelteredPath,
                BuildComparativeMicroclimateContent(),
                blackAttributes, blackAttributes, lineAttributes, blackAttributes));

            for (var i = 0; i < thermalCards.Count; i++)
            {
                // The card is declared inside the loop body, so each pair of callbacks captures
                // its own card rather than a variable shared across iterations.
                var thermalCard = thermalCards[i];

                // The title is fixed to Thermal Comfort with no subtitle. The four legend labels
                // are handed unchanged to the page.
                EmitPage((po, ps) => DrawThermalComfortPage(
                    doc, po, pageLayout, ps,
                    "Thermal Comfort", null,
                    windManager.UtciGradient,
                    "UTCI",
                    new[] { "Cold", "Comfortable", "Warm", "Hot" },
                    thermalCard,
                    blackAttributes, blackAttributes, lineAttributes, blackAttributes));

                EmitPage((po, ps) => DrawThermalComfortPerspectivePage(
                    doc, po, pageLayout, ps,
                    thermalCard,
                    blackAttributes, blackAttributes, lineAttributes, blackAttributes));
            }
        }

        // The design-relevance page count is 2, so AlignVerso and both design-relevance pages
        // always follow the analyses.
        EmitSection(
            Included,
            (po, ps) => DrawMicroclimateIntroPageA(
                doc, po, pageLayout, ps,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (po, ps) => DrawMicroclimateIntroPageB(
                doc, po, pageLayout, ps,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (po, ps) => DrawMicroclimateKeyStatisticsPage(
                doc, po, pageLayout, ps,
                utciYearlyLinearPath,
                BuildMicroclimateKeyStatisticsContent(),
                blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (po, ps) => ReportPageRenderer.DrawSuggestedInterventionsPage(
                doc, po, pageLayout, ps,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes,
                _interventionIds, 80.0),
            EmitAnalyses,
            2,
            (po, ps) => DrawMicroclimateDesignRelevancePageA(
                doc, po, pageLayout, ps,
                mcDrEquinoxNormal?.BitmapPath,
                mcDrWinterRotated?.BitmapPath,
                blackAttributes, blackAttributes, lineAttributes, blackAttributes),
            (po, ps) =>
            {
                // A missing hottest or coldest result gives a null image and the caption Hottest
                // or Coldest. Otherwise the date prints as day number and full English month name,
                // whatever the user's culture.
                DrawMicroclimateDesignRelevancePageB(
                    doc, po, pageLayout, ps,
                    mcDrSummerNormal?.BitmapPath,
                    mcDrHottestTop?.BitmapPath,
                    mcDrColdestTop?.BitmapPath,
                    mcDrHottestTop?.Date.ToString("d MMMM", CultureInfo.InvariantCulture) ?? "Hottest",
                    mcDrColdestTop?.Date.ToString("d MMMM", CultureInfo.InvariantCulture) ?? "Coldest",
                    blackAttributes, blackAttributes, lineAttributes, blackAttributes);
            });
    }

    /// <summary>
    /// Takes the microclimate report text with sun and wind both enabled. It keeps only the first
    /// intervention-split paragraph inside a fixed lead-in and turns the explainer into bullet
    /// paragraphs.
    /// </summary>
    private static SectionKeyStatisticsContent BuildMicroclimateKeyStatisticsContent()
    {
        var (reportParagraph, reportExplainer) = InsightsUI.GetMicroclimateReportText(
            SyrarixData.GlobalSettings, includeSun: true, includeWind: true);

        // If splitting yields no paragraphs, FirstOrDefault returns null and the whole report
        // paragraph is used instead.
        var shortParagraph = ReportHelpers.ReportSplitInterventionParagraphs(reportParagraph).FirstOrDefault()
                             ?? reportParagraph;

        var mainParagraph = $"Annual weather-based context: {shortParagraph}\n\nThis is the architectural comfort layer: it shows when air temperature alone is misleading because radiation and wind either intensify exposure or make a space usable.";

        // Replacing before splitting changes every occurrence of the toggle wording, so the
        // explainer points to the comparative analysis pages in all its paragraphs.
        reportExplainer = reportExplainer.Replace("Use the toggles", "Use Comparative Microclimate Analysis");
        var explainer = ReportHelpers.ReportSplitInterventionParagraphs(reportExplainer);

        return new SectionKeyStatisticsContent(mainParagraph, explainer);
    }


    /// <summary>
    /// Counts comfortable days for four scenarios and turns them into four rows. The baseline row
    /// states its count, the other rows state their change from baseline, and only the best row
    /// carries summary text.
    /// </summary>
    private static ComparativeMicroclimateContent BuildComparativeMicroclimateContent()
    {
        var hourlyWeather = SyrarixData.GlobalSettings.HourlyWeatherData;
        // A full year needs at least 8760 hourly records (365 × 24). Null or shorter data leads to
        // the placeholder rows.
        var hasHourlyWeather = hourlyWeather is not null && hourlyWeather.Length >= 8760;
        // Range(9, 9) yields hours 9 through 17 inclusive, which is the 09:00 to 17:00 window
        // described in the page-A text.
        var selectedHours = Enumerable.Range(9, 9).ToArray();

        if (!hasHourlyWeather)
        {
            // The placeholder keeps four rows so page B can index Rows[0] to Rows[3].
            // SelectedIndex −1 suppresses the selection border on both pages.
            return new ComparativeMicroclimateContent(
                new[]
                {
                    new ComparativeMicroclimateRowContent("Comfortable: --", "Hourly weather data is unavailable."),
                    new ComparativeMicroclimateRowContent("Comfortable: --", null),
                    new ComparativeMicroclimateRowContent("Comfortable: --", null),
                    new ComparativeMicroclimateRowContent("Comfortable: --", null)
                },
                SelectedIndex: -1);
        }

        // This order fixes the row order. Index 0 is the baseline that deltas are measured
        // against, and page B receives its chart paths in the same order.
        var scenarios = new[]
        {
            (Key: "Baseline",        ShowSun: true,  ShowWind: true,  Summary: "The baseline uses weather-file wind and estimated open-sky radiant heat, without accounting for project geometry or materials."),
            (Key: "No Sun",          ShowSun: false, ShowWind: true,  Summary: "The no-sun scenario represents shade by setting radiant temperature equal to air temperature while retaining weather-file wind."),
            (Key: "No Wind",         ShowSun: true,  ShowWind: false, Summary: "The no-wind scenario represents shelter by reducing wind speed to 0.5 m/s while retaining estimated open-sky radiant heat."),
            (Key: "Full Protection", ShowSun: false, ShowWind: false, Summary: "The full-protection scenario combines shade and reduced wind to explore their effect on comfort across the year.")
        };

        // hourlyWeather is non-null here because the missing-data case has already returned.
        var dayCounts = scenarios
            .Select(scenario => CountComfortableDaysForReport(hourlyWeather!, selectedHours, scenario.ShowSun, scenario.ShowWind))
            .ToArray();

        var baselineDayCount = dayCounts[0];
        // Picks the highest count and breaks ties toward the lower index. For counts 120, 150, 110
        // and 150 the choice is index 1 (No Sun), although Full Protection ties it.
        var selectedIndex = Enumerable.Range(0, dayCounts.Length)
            .OrderByDescending(i => dayCounts[i])
            .ThenBy(i => i)
            .First();

        var rows = new ComparativeMicroclimateRowContent[scenarios.Length];
        for (var i = 0; i < scenarios.Length; i++)
        {
            // For counts 120, 150, 110 and 150 the deltas are 0, 30, −10 and 30. Rows 1 to 3
            // format their delta as the heading, while row 0 shows its absolute count with a
            // singular or plural noun.
            var deltaFromBaseline = dayCounts[i] - baselineDayCount;
            var heading = i == 0
                ? $"{dayCounts[i]} comfortable {MicroclimateMath.FormatNoun(dayCounts[i], "day", "days")} | Baseline"
                : MicroclimateMath.FormatComfortDeltaHeading(deltaFromBaseline);
            // Every row except the selected one gets a null body, so page B prints a summary under
            // one row only.
            string? body = i == selectedIndex ? scenarios[i].Summary : null;
            rows[i] = new ComparativeMicroclimateRowContent(heading, body);
        }

        return new ComparativeMicroclimateContent(rows, selectedIndex);
    }

    /// <summary>
    /// A day counts only if every selected hour has a record and that hour's report UTCI falls in
    /// the no-stress band. The first failing hour stops the check for that day.
    /// </summary>
    private static int CountComfortableDaysForReport(
        HourlyWeatherData[] hourlyWeather,
        IReadOnlyList<int> selectedHours,
        bool includeSun,
        bool includeWind)
    {
        // Caps the count at 365 days. With 8784 leap-year records the last day is ignored, and
        // with fewer than 24 records no day is checked.
        var year = Math.Min(365, hourlyWeather.Length / 24);
        var count = 0;

        for (int day = 0; day < year; day++)
        {
            var dayIsComfortable = true;
            foreach (var hourOfDay in selectedHours)
            {
                // The index is day times 24 plus the hour, so day 1 at hour 9 reads record 33.
                var hourIndex = day * 24 + hourOfDay;
                // A missing record fails the day instead of throwing. With at least 8760 records
                // and hours up to 17 this branch is not reached for the hours used here.
                if (hourIndex < 0 || hourIndex >= hourlyWeather.Length)
                {
                    dayIsComfortable = false;
                    break;
                }

                var wd = hourlyWeather[hourIndex];
                // includeSun and includeWind select which of the four scenarios the UTCI is
                // computed for.
                if (!MicroclimateMath.IsNoStressUtci(MicroclimateMath.CalculateReportUtci(wd, includeSun, includeWind)))
                {
                    dayIsComfortable = false;
                    break;
                }
            }

            if (dayIsComfortable)
                count++;
        }

        return count;
    }


    /// <summary>
    /// Uses one decimal place in the current culture, so 23.46 becomes 23.5 °C, with a comma
    /// separator in cultures that use one.
    /// </summary>
    private static string FormatTemperatureMetric(double value)
    {
        return value.ToString("F1", CultureInfo.CurrentCulture) + " °C";
    }


    /// <summary>Thermal-comfort page for one card: title, date, time, stats rail,
    /// north icon, top-view image with caption and the UTCI rail legend.</summary>
    internal static void DrawThermalComfortPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string sectionTitle,
        string? subtitle,
        GradientBinding gradient,
        string legendTitle,
        string[] legendSubLabels,
        ThermalComfortCard card,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        // Draws the page chrome first, then title, optional subtitle, date, clock and time, stats
        // rail, north icon, top-view tile, its caption and the legend.
        var p0 = pageOrigin;

        ReportPageRenderer.DrawPageChrome(doc, p0, L, pageSlot, lineAttr, footerAttr);

        ReportHelpers.ReportAddTextEntity(doc, sectionTitle, p0 + ReportPageRenderer.V(L.MarginLeft,  L.TitleY),         L.FontSizeTitle,        titleAttr);
        // Nothing is drawn for a null or empty subtitle. Emit always passes null.
        if (!string.IsNullOrEmpty(subtitle))
            ReportHelpers.ReportAddTextEntity(doc, subtitle!, p0 + ReportPageRenderer.V(L.MarginLeft, L.SubtitleY),      L.FontSizeSectionLabel, bodyAttr, fontFace: "Lato Light");

        double dateY = L.SubtitleY;
        ReportHelpers.ReportAddTextEntity(doc, ReportText.DateCaption(card.DateLabel, card.EventSuffix), p0 + ReportPageRenderer.V(L.MarginLeft, dateY), L.FontSizeDateLabel, bodyAttr, fontFace: "Lato Light");

        // The time label starts at MarginLeft + 2 × iconSize + 2, which is MarginLeft + 6 for this
        // icon size. It is left-aligned and vertically centred on iconY, beside the clock.
        double iconSize = 2.0;
        double iconY    = -L.Scale(39.0);
        double iconX    = L.MarginLeft + iconSize;
        ReportHelpers.ReportDrawClockIcon(doc, p0 + ReportPageRenderer.V(iconX, iconY), iconSize, 120.0, 0, bodyAttr);
        ReportHelpers.ReportAddTextEntity(doc, card.TimeLabel, p0 + ReportPageRenderer.V(L.MarginLeft + iconSize * 2 + 2.0, iconY), L.FontSizeHours, bodyAttr, textJust: TextJustification.Left | TextJustification.Middle);

        ReportPageRenderer.DrawThermalStatsRail(doc, p0, L, card, titleAttr, bodyAttr);

        ReportPageRenderer.DrawNorthIconAt(doc, p0, L, titleAttr, 20.0, 168.0, 0.0);

        // Tile geometry: 164.8 × 165.3 cm at pageBorderTop − 20 cm.
        double tileX  = L.Scale(112);
        // The caption is anchored a scaled 4 below the tile's bottom edge at tileY − tileH and
        // right-aligned to the margin.
        double tileY  = -L.Scale(20);
        double tileW  = L.Scale(164.8);
        double tileH  = L.Scale(165.3);

        ReportPageRenderer.DrawTileImage(doc, p0, tileX, tileY, tileW, tileH, card.TopBitmapPath);

        // Top-View caption is right-aligned to the page right margin.
        ReportPageRenderer.DrawTwoPartCaption(doc, p0, L,
            partA: "Top View", partB: card.EventCaption,
            anchorRight: L.PageWidth - L.MarginRight,
            anchorTopY: tileY - tileH - L.Scale(4), attr: bodyAttr);
        ReportPageRenderer.DrawThermalRailLegend(doc, p0, L, gradient, legendTitle, bodyAttr);
    }

    /// <summary>Perspective page paired with the top-view thermal-comfort page:
    /// full content-width perspective image with its own caption.</summary>
    internal static void DrawThermalComfortPerspectivePage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        ThermalComfortCard card,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        // Uses the same chrome as the top-view page, then a content-width perspective tile
        // spanning scaled offsets 20 to 185.1, with its caption at 189.5.
        var p0 = pageOrigin;

        ReportPageRenderer.DrawPageChrome(doc, p0, L, pageSlot, lineAttr, footerAttr);

        double pX = L.MarginLeft;
        double pY = -L.Scale(20);
        double pW = L.ContentWidth;
        double pH = L.Scale(165.1);

        ReportPageRenderer.DrawTileImage(doc, p0, pX, pY, pW, pH, card.PerspectiveBitmapPath);

        ReportPageRenderer.DrawTwoPartCaption(doc, p0, L,
            partA: "Perspective View", partB: card.EventCaption,
            anchorRight: L.PageWidth - L.MarginRight,
            anchorTopY: -L.Scale(189.5), attr: bodyAttr);
    }

    /// <summary>
    /// Gives the full month name in invariant culture, so captions stay in English whatever the
    /// user's culture.
    /// </summary>
    private static string TypicalMonthName(DateTime keyDate)
        => keyDate.ToString("MMMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// Design-relevance page A holds the title, two text columns, the winter image in the third
    /// column and a full-width equinox image beneath, each image with a right-aligned month
    /// caption.
    /// </summary>
    internal static void DrawMicroclimateDesignRelevancePageA(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot, string? equinoxNormalBitmapPath, string? winterRotatedBitmapPath, ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        var p0 = pageOrigin;
        ReportPageRenderer.DrawPageChrome(doc, p0, L, pageSlot, lineAttr, footerAttr);

        ReportHelpers.ReportAddTextEntity(doc, "Design Relevance", p0 + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr);

        // Three columns laid out side by side under the chrome.
        // Equal 3-way gutter: (L.ContentWidth − 2*6 cm) / 3 each, with the same 6 cm between.
        var colGap = L.Scale(6);
        // Three equal columns share two gaps. If the content width were 270 and the scaled gap 6,
        // each column would be 86 wide, starting at MarginLeft, MarginLeft + 92 and MarginLeft +
        // 184.
        var colW   = (L.ContentWidth - 2 * colGap) / 3;
        var colX1  = L.MarginLeft;
        var colX2  = colX1 + colW + colGap;
        var colX3  = colX2 + colW + colGap;

        // Each column is one text entity. Its paragraphs are separated by blank CRLF lines and
        // wrapped to the column width.
        const string p1 =
            "Microclimate analysis helps you create outdoor spaces that are more comfortable to use throughout the year. It considers temperature, humidity, sunlight and wind together, revealing how the same weather can feel different across a site.\r\n\r\n" +
            "**Comfort mapping:** Identify where heat or cold may limit the use of seating, walkways and gathering places. The maps help you locate activities where conditions suit them and identify areas that could benefit from improvement. Read the results alongside the intended use: someone sitting quietly experiences a space differently from someone walking or playing.";

        const string p2 =
            "**Design influence:** Focus improvements on the conditions design can influence most directly. Local weather largely determines air temperature and humidity, while building layout, planting and materials shape exposure to sunlight, wind and heat from surrounding surfaces. These choices can improve how a space feels, even when the wider weather conditions remain the same.\r\n\r\n" +
            "**Seasonal comparison:** Compare conditions across seasons to understand when a design choice helps and when it creates a compromise. Shade can relieve summer heat while reducing welcome winter sun; wind shelter can improve cold-weather comfort while limiting cooling breezes. Use these comparisons to refine the design and provide a choice of spaces that support different needs throughout the year.";

        ReportHelpers.ReportAddTextEntity(doc, p1,
            p0 + ReportPageRenderer.V(colX1, -L.Scale(36.0)),
            L.FontSizeBody, bodyAttr,
            textJust: TextJustification.Left | TextJustification.Top,
            fontFace: "Lato Light", wrapWidth: colW);

        ReportHelpers.ReportAddTextEntity(doc, p2,
            p0 + ReportPageRenderer.V(colX2, -L.Scale(36.0)),
            L.FontSizeBody, bodyAttr,
            textJust: TextJustification.Left | TextJustification.Top,
            fontFace: "Lato Light", wrapWidth: colW);

        // The winter tile spans scaled offsets 20 to 98.5, which leaves room for its caption at
        // 103.5 before the equinox tile starts at 107.5.
        ReportPageRenderer.DrawTileImage(doc, p0,
            colX3,
            -L.Scale(20),
            colW,
            L.Scale(78.5),
            winterRotatedBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, p0, L,
            partA: TypicalMonthName(ReportHelpers.WinterSolstice),
            partB: "Typical Conditions",
            anchorRight: L.PageWidth - L.MarginRight,
            anchorTopY: -L.Scale(103.5), attr: bodyAttr);

        // The equinox tile runs the full content width under both text columns and the winter
        // tile, ending at scaled 185 with its caption at 189.5.
        ReportPageRenderer.DrawTileImage(doc, p0,
            colX1,
            -L.Scale(107.5),
            L.ContentWidth,
            L.Scale(77.5),
            equinoxNormalBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, p0, L,
            partA: TypicalMonthName(ReportHelpers.VernalEquinox),
            partB: "Typical Conditions",
            anchorRight: L.PageWidth - L.MarginRight,
            anchorTopY: -L.Scale(189.5), attr: bodyAttr);
    }
    /// <summary>
    /// Page B of the pair stacks the coldest and hottest day tiles in the first column with
    /// left-aligned captions. The summer tile spans columns two and three and has a right-aligned
    /// caption.
    /// </summary>
    internal static void DrawMicroclimateDesignRelevancePageB(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot, string? summerNormalBitmapPath, string? hottestTopBitmapPath, string? coldestTopBitmapPath, string hottestDateLabel, string coldestDateLabel, ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        var p0 = pageOrigin;
        ReportPageRenderer.DrawPageChrome(doc, p0, L, pageSlot, lineAttr, footerAttr);

        // Three columns laid out side by side under the chrome.
        // Equal 3-way gutter: (L.ContentWidth − 2*6 cm) / 3 each, with the same 6 cm between.
        var colGap = L.Scale(6);
        // Uses the same column split as page A, so both pages of the pair share column edges.
        var colW   = (L.ContentWidth - 2 * colGap) / 3;
        var colX1  = L.MarginLeft;
        var colX2  = colX1 + colW + colGap;
        var colX3  = colX2 + colW + colGap;

        // top1Y holds the coldest tile's height of scaled 78.5, which matches the winter tile on
        // page A.
        var top1Y = L.Scale(78.5);
        ReportPageRenderer.DrawTileImage(doc, p0,
            colX1,
            -L.Scale(20),
            colW,
            top1Y,
            coldestTopBitmapPath);
        // Day captions use left-bottom justification anchored at colX1, unlike the right-anchored
        // summer caption below.
        ReportPageRenderer.DrawTwoPartCaption(doc, p0, L,
            coldestDateLabel,
            "Coldest Day",
            colX1,
            -L.Scale(103.5),
            TextJustification.Left | TextJustification.Bottom,
            bodyAttr);

        ReportPageRenderer.DrawTileImage(doc, p0,
            colX1,
            -L.Scale(107.5),
            colW,
            L.Scale(77.5),
            hottestTopBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, p0, L,
            hottestDateLabel,
            "Hottest Day",
            colX1,
            -L.Scale(189.5),
            TextJustification.Left | TextJustification.Bottom,
            bodyAttr);

        // The width colX3 + colW − colX2 covers two columns plus one gap. The height 1.25 × 132 is
        // 165, so the tile ends at scaled 185, level with the hottest tile beside it.
        ReportPageRenderer.DrawTileImage(doc, p0,
            colX2,
            -L.Scale(20),
            colX3 + colW - colX2,
            L.Scale(1.25 * 132),
            summerNormalBitmapPath);
        ReportPageRenderer.DrawTwoPartCaption(doc, p0, L,
            partA: TypicalMonthName(ReportHelpers.SummerSolstice),
            partB: "Typical Conditions",
            anchorRight: L.PageWidth - L.MarginRight,
            anchorTopY: -L.Scale(189.5), attr: bodyAttr);
    }

    // Intro anchor A: coloured section background, chapter title, topic bullets,
    // scheme image and three scheme captions.
    internal static void DrawMicroclimateIntroPageA(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot, ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        // The background call returns the attributes used for every text item drawn on this intro
        // page.
        var p0 = pageOrigin;
        // The colour comes from an HTML hex string through ColorTranslator.FromHtml. Intro page B
        // uses the same string so the two pages match.
        var introAttr = ReportPageRenderer.DrawSectionIntroBackground(doc, p0, L, pageSlot, System.Drawing.ColorTranslator.FromHtml("#7ba574"));

        ReportHelpers.ReportAddTextEntity(doc, "Microclimate",
            p0 + ReportPageRenderer.V(L.MarginLeft, -L.Scale(45.0)),
            L.FontSizeLargeTitle, introAttr,
            TextJustification.Left | TextJustification.Bottom, "Lato", 0.0, 0.0, 10);

        ReportPageRenderer.DrawSectionIntroBullets(doc, p0, L, introAttr,
            new (string, double, double)[]
            {
                ("Statistics & Recommendations", 20.0, 66.0),
                ("Microclimate Comparison", 20.0, 73.5),
                ("Thermal Control Analysis", 97.0, 66.0),
                ("Designing with Microclimate", 97.0, 73.5)
            },
            12.0);

        // The scheme image is an embedded resource extracted to a temporary file, and that file
        // path is handed to the renderer.
        ReportPageRenderer.DrawIntroSchemeImage(doc, p0, L,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.microclimate_scheme_a.png"),
            34.0, 113.0, 239.0);

        // Each tuple pairs a caption heading with its sentence; the two numbers and the trailing
        // value pass straight to the caption renderer.
        ReportPageRenderer.DrawIntroSchemeCaptions(doc, p0, L, introAttr,
            new (string, string, double, double)[]
            {
                ("Solar Radiation", "Direct and reflected sunlight increases surface and human heat exposure.", 47.0, 158.0),
                ("Wind Speed", "Air movement removes heat from the body, providing cooling or increasing discomfort.", 136.0, 158.0),
                ("Surface Properties", "Materials, vegetation, and water absorb, store, or dissipate heat, shaping local temperature conditions.", 241.0, 158.0)
            },
            62.0);
    }

    // Intro anchor B: coloured section background, scheme image and one scheme caption.
    internal static void DrawMicroclimateIntroPageB(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot, ObjectAttributes titleAttr, ObjectAttributes bodyAttr, ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        // Repeats page A's background colour, then draws one scheme image and a single caption.
        var p0 = pageOrigin;
        var introAttr = ReportPageRenderer.DrawSectionIntroBackground(doc, p0, L, pageSlot, System.Drawing.ColorTranslator.FromHtml("#7ba574"));

        ReportPageRenderer.DrawIntroSchemeImage(doc, p0, L,
            ReportResources.ExtractToTemp("syrarix.Exporters.Report.Resources.microclimate_scheme_b.png"),
            80.0, 53.0, 130.0);

        ReportPageRenderer.DrawIntroSchemeCaptions(doc, p0, L, introAttr,
            new (string, string, double, double)[]
            {
                ("Thermal Comfort", "The combined effect determines how the space actually feels – from overheated to comfortable or cool.", 148.5, 158.0)
            },
            62.0);
    }

    // Key statistics page: annual UTCI linear chart with the weather-based
    // context paragraph and explainer bullets.
    internal static void DrawMicroclimateKeyStatisticsPage(
        RhinoDoc doc,
        Point3d pageOrigin,
        ReportPageLayout L,
        int pageSlot,
        string? utciYearlyLinearBitmapPath,
        SectionKeyStatisticsContent content,
        ObjectAttributes titleAttr,
        ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr,
        ObjectAttributes footerAttr)
    {
        // All layout is delegated to the shared key-statistics renderer. This chapter supplies
        // only the paragraph, bullets, chart title and yearly UTCI chart path.
        ReportPageRenderer.DrawSectionKeyStatisticsPage(doc, pageOrigin, L, pageSlot, content.Paragraph, content.Bullets,
            "Annual UTCI · Weather-based context", utciYearlyLinearBitmapPath,
            titleAttr, bodyAttr, lineAttr, footerAttr);
    }

    // Comparative microclimate analysis, page A: title and introduction on the left,
    // four scenario rows with thumbnails on the right, and a selection border
    // around the scenario with the most comfortable days.
    internal static void DrawComparativeMicroclimateAnalysisPageA(
        RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
        ComparativeMicroclimateContent content,
        ObjectAttributes titleAttr, ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        var p0 = pageOrigin;

        ReportPageRenderer.DrawPageChrome(doc, p0, L, pageSlot, lineAttr, footerAttr);

        ReportHelpers.ReportAddTextEntity(doc, "Comparative Microclimate Analysis",
            p0 + ReportPageRenderer.V(L.MarginLeft, L.TitleY), L.FontSizeTitle, titleAttr);

        // Both intro paragraphs wrap at scaled 104 and start at scaled 46 and 69, so the first
        // must fit in the space above the second.
        var bodyWidthForComparativeIntros = L.Scale(104.0);

        ReportHelpers.ReportAddTextEntity(doc,
            "This comparison uses hourly weather data to explore how sun and wind affect outdoor comfort across the year. " +
            "Its four simplified scenarios are independent of project geometry and materials. The site maps later in this chapter use the modelled design.",
            p0 + ReportPageRenderer.V(L.MarginLeft, -L.Scale(46.0)),
            L.FontSizeBody, bodyAttr,
            textJust: TextJustification.Left | TextJustification.Top,
            fontFace: "Lato Light", wrapWidth: bodyWidthForComparativeIntros);

        ReportHelpers.ReportAddTextEntity(doc,
            "Comparing exposed, shaded and wind-sheltered conditions helps identify " +
            "potential benefits of shade or shelter. " +
            "A day counts as comfortable only when every hourly sample from 09:00 to 17:00 " +
            "falls within the UTCI no-thermal-stress band: above 9°C and at or below 26°C.",
            p0 + ReportPageRenderer.V(L.MarginLeft, -L.Scale(69.0)),
            L.FontSizeBody, bodyAttr,
            textJust: TextJustification.Left | TextJustification.Top,
            fontFace: "Lato Light", wrapWidth: bodyWidthForComparativeIntros);

        var rightColX = L.TwoColRightX;
        var scenarioNamesX = rightColX;
        var descriptionX = L.Scale(180.0);
        var scenarioDescription = L.Scale(64.0);
        var thumbnailSize = L.Scale(30.0);
        var thumbnailX = L.PageWidth - L.MarginRight - thumbnailSize;
        // Rows start at 46 and step by 33 before scaling, giving row tops 46, 79, 112 and 145.
        // Thumbnails sit 6 higher, at 40, 73, 106 and 139.
        var firstScenarioY = 46.0;
        var rowSpacing = 33.0;
        var thumbnailVerticalOffset = 6.0;

        // Item1 to Item3 of each tuple are read as the scenario name, its description and the
        // thumbnail's resource name.
        var steps = ReportPageRenderer.GetComparativeMicroclimateScenarioRows();
        for (var i = 0; i < steps.Length; i++)
        {
            var rowY = firstScenarioY + i * rowSpacing;
            var thumbnailY = rowY - thumbnailVerticalOffset;

            ReportHelpers.ReportAddTextEntity(doc, steps[i].Item1,
                p0 + ReportPageRenderer.V(scenarioNamesX, -L.Scale(rowY)),
                L.FontSizeBody, titleAttr,
                textJust: TextJustification.Left | TextJustification.Top,
                fontFace: "Lato");

            ReportHelpers.ReportAddTextEntity(doc, steps[i].Item2,
                p0 + ReportPageRenderer.V(descriptionX, -L.Scale(rowY)),
                L.FontSizeBody, bodyAttr,
                textJust: TextJustification.Left | TextJustification.Top,
                fontFace: "Lato Light", wrapWidth: scenarioDescription);

            // Each thumbnail is extracted from embedded resources on every draw. Its scaled size
            // is rounded to whole units for the picture frame.
            var thumbnailPath = ReportResources.ExtractToTemp(steps[i].Item3);
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc,
                thumbnailPath,
                p0 + ReportPageRenderer.V(thumbnailX, -L.Scale(thumbnailY)),
                new System.Drawing.Size((int)Math.Round(thumbnailSize), (int)Math.Round(thumbnailSize)),
                0,
                true,
                null);

            if (i < steps.Length - 1)
            {
                // Divider between adjacent rows; none beneath the final row.
                var dy = -L.Scale(rowY + 25.5);
                // Dividers fall at 71.5, 104.5 and 137.5 before scaling, each 25.5 under its row
                // top, and run from the right column to the right margin.
                ReportHelpers.ReportAddLine(doc,
                    p0 + ReportPageRenderer.V(rightColX, dy),
                    p0 + ReportPageRenderer.V(L.PageWidth - L.MarginRight, dy),
                    lineAttr);
            }
        }

        // Any index outside 0 to 3, such as the −1 from missing weather, draws no border.
        var selectedIndex = content.SelectedIndex;
        if (selectedIndex >= 0 && selectedIndex < 4)
        {
            // These constants repeat firstScenarioY and rowSpacing and must stay equal to them.
            // For index 1 the top is 46 + 33 − 7.5 = 71.5, exactly the divider under row 0, and
            // the 33-high box ends at the next divider, 104.5.
            const double rowHeight = 33.0;
            const double firstRowY = 46.0;
            const double selectionInset = 5.0;
            const double cornerRadiusMm = 3.5;
            const double borderThicknessMm = 0.4;
            const int borderDisplayOrder = 210;
            var rowTop = firstRowY + selectedIndex * rowHeight - 7.5;
            // The box starts a scaled 5 left of the right column and extends to the page's full
            // width, past the right margin.
            var selectionLeftX = L.TwoColRightX - L.Scale(selectionInset);
            var selectionWidth = L.PageWidth - (L.TwoColRightX - L.Scale(selectionInset));
            // The index counts scenarios in BuildComparativeMicroclimateContent order. The border
            // only frames the intended row if the renderer's scenario rows follow that same order.
            ReportPageRenderer.DrawSplitRoundedSelectionBorder(doc,
                p0 + ReportPageRenderer.V(selectionLeftX, -L.Scale(rowTop)),
                selectionWidth, L.Scale(rowHeight), L.Scale(cornerRadiusMm), L.Scale(borderThicknessMm), System.Drawing.Color.Black,
                true, false, borderDisplayOrder);
        }
    }

    // Comparative microclimate analysis, page B: four rows, each with the scenario
    // chart on the left and its comfort heading and optional summary on the right,
    // a selection border on the chosen row and the shared UTCI stress legend beneath.
    internal static void DrawComparativeMicroclimateAnalysisPageB(
        RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
        string? baselineChartPath, string? noSunChartPath, string? noWindChartPath,
        string? fullProtectionChartPath,
        ComparativeMicroclimateContent content,
        ObjectAttributes titleAttr, ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        var p0 = pageOrigin;

        ReportPageRenderer.DrawPageChrome(doc, p0, L, pageSlot, lineAttr, footerAttr);

        // Charts start at scaled 16 and are 197 wide. Headings and summaries start at scaled 225
        // and wrap at 52.
        var chartX = L.Scale(16);
        var chartWidth = L.Scale(197);
        var chartHeight = L.Scale(30);
        var scenarioNamesX = L.Scale(225);
        var scenarioNamesBodyWidth = L.Scale(52);
        var descriptionBodyWidth = L.Scale(52);
        // Summaries use bodyFontSc rather than the body font size that the headings use.
        var bodyFontSc = L.Pt(8);
        const double bodyToDescriptionGapMm = 0.0;
        var firstStripY = 46.0;
        var rowSpacing = 33.0;
        // Each chart's top sits 5 above its row, at 41, 74, 107 and 140 before scaling.
        var chartOffsetY = 5;
        var chartPaths = new[]
        {
            baselineChartPath,
            noSunChartPath,
            noWindChartPath,
            fullProtectionChartPath
        };

        // Rows[0] to Rows[3] are read directly, so content must hold at least four rows; both
        // branches of the content builder produce exactly four.
        var steps = new[]
        {
            (Title: content.Rows[0].Heading, Body: content.Rows[0].Body),
            (Title: content.Rows[1].Heading, Body: content.Rows[1].Body),
            (Title: content.Rows[2].Heading, Body: content.Rows[2].Body),
            (Title: content.Rows[3].Heading, Body: content.Rows[3].Body)
        };

        for (var i = 0; i < chartPaths.Length; i++)
        {
            var rowY = firstStripY + i * rowSpacing;
            var chartPath = chartPaths[i];
            var chartY = rowY - chartOffsetY;

            // A blank path or a missing file draws a light grey rectangle of the chart's size
            // instead, so the row keeps its layout.
            if (!string.IsNullOrWhiteSpace(chartPath) && File.Exists(chartPath))
            {
                // Width and height are cast to int, which truncates; a scaled width of 196.8
                // becomes 196. Page A thumbnails are rounded instead.
                ReportHelpers.ReportBitmapToLayoutPictureFrame(
                    doc, chartPath,
                    p0 + ReportPageRenderer.V(chartX, -L.Scale(chartY)),
                    new System.Drawing.Size((int)chartWidth, (int)chartHeight),
                    0,
                    true,
                    null);
            }
            else
            {
                ReportHelpers.ReportDrawFilledRectangle(
                    doc, p0 + ReportPageRenderer.V(chartX, -L.Scale(chartY)),
                    chartWidth, chartHeight,
                    System.Drawing.Color.FromArgb(230, 230, 230),
                    0);
            }

            var heading = steps[i].Title;
            var nameY = rowY + bodyToDescriptionGapMm;
            ReportHelpers.ReportAddTextEntity(doc, heading,
                p0 + ReportPageRenderer.V(scenarioNamesX, -L.Scale(nameY)),
                L.FontSizeBody, titleAttr,
                textJust: TextJustification.Left | TextJustification.Top,
                fontFace: "Lato", wrapWidth: scenarioNamesBodyWidth);

            // After BuildComparativeMicroclimateContent only the selected row has a body. The
            // exception is the missing-weather case, where row 0 shows the unavailable note and no
            // row is selected.
            if (!string.IsNullOrWhiteSpace(steps[i].Body))
            {
                // The summary starts 8 unscaled units below the heading top. Because
                // bodyToDescriptionGapMm is zero, the heading sits on the row top itself.
                var descY = nameY + 8.0;
                ReportHelpers.ReportAddTextEntity(doc, steps[i].Body!,
                    p0 + ReportPageRenderer.V(scenarioNamesX, -L.Scale(descY)),
                    bodyFontSc, bodyAttr,
                    textJust: TextJustification.Left | TextJustification.Top,
                    fontFace: "Lato Light", wrapWidth: descriptionBodyWidth);
            }

            if (i < chartPaths.Length - 1)
            {
                // Divider offsets match page A, but each divider starts at the heading column
                // (scaled 225) rather than the right column.
                var dy = -L.Scale(rowY + 25.5);
                ReportHelpers.ReportAddLine(doc,
                    p0 + ReportPageRenderer.V(scenarioNamesX, dy),
                    p0 + ReportPageRenderer.V(L.PageWidth - L.MarginRight, dy),
                    lineAttr);
            }
        }

        // Selection border on the selected row.
        var selectedIndex = content.SelectedIndex;
        // Row arithmetic matches page A. Here the box starts at x 0 and reaches a scaled 4 past
        // the right margin line, and the two boolean flags are the reverse of page A's.
        if (selectedIndex >= 0 && selectedIndex < 4)
        {
            const double rowHeight = 33.0;
            var rowTop = firstStripY + selectedIndex * rowHeight - 7.5;
            var selectionWidth = L.PageWidth - L.MarginRight + L.Scale(4);
            ReportPageRenderer.DrawSplitRoundedSelectionBorder(doc,
                p0 + ReportPageRenderer.V(0, -L.Scale(rowTop)),
                selectionWidth, L.Scale(rowHeight), L.Scale(3.5), L.Scale(0.4), System.Drawing.Color.Black,
                false, true, 210);
        }

        // The legend sits under the fourth row at 46 + 33 × 3 + 29 = 174 before scaling, spanning
        // scaled 192 from a start at scaled 20.
        ReportPageRenderer.DrawUtciStressSharedLegend(doc,
            p0 + ReportPageRenderer.V(L.Scale(20), -L.Scale(firstStripY + rowSpacing * 3 + 29.0)),
            L.Scale(192),
            L.Scale(3),
            L,
            bodyAttr);
    }
}
