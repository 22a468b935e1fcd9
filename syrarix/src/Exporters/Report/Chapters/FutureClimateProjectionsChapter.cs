/*
 * Builds the future-climate chapter of a Rhino layout report by placing text, lines and bitmaps
 * into the document at page-relative positions. Emit asks the report context for one or two pages.
 * Inside each page callback it derives the text from the global weather data and the AI site
 * insights, then draws. Statistics and captions come from daily and hourly rows: hourly values are
 * preferred for wind, and daily totals for rainfall. Each statistic falls back to an "unavailable"
 * line or a generic sentence when its inputs are empty. Chart and map bitmaps arrive as file paths
 * through the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using syrarix.AI;
using syrarix.Core.Weather;
using syrarix.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace syrarix.Exporters.Report.Chapters;

/// <summary>
/// Future Climate Projections chapter. Composes two pages:
/// (1) the projections dashboard (key-statistics panel + three radial charts),
/// (2) the climate-analog describer with the world map, when the analogs page is requested.
/// </summary>
internal sealed class FutureClimateProjectionsChapter : IReportChapter
{
    /// <summary>
    /// This and the next two paths feed the three dashboard columns. A null path shows "Not yet
    /// available" in that column instead of a chart.
    /// </summary>
    private readonly string _windRadialPath;
    private readonly string _temperatureRadialPath;
    private readonly string _precipRadialPath;
    /// <summary>
    /// The world map bitmap is used only on the analogs page, where it is placed at full page size.
    /// </summary>
    private readonly string _worldMapPath;
    /// <summary>
    /// When false, Emit produces only the dashboard page.
    /// </summary>
    private readonly bool _hasClimateAnalogsPage;

    public bool Included { get; }
    /// <summary>
    /// No analyses are declared as prerequisites, because the chapter reads weather data and
    /// insights directly from shared global state.
    /// </summary>
    public IReadOnlyList<AnalysisKind> RequiredAnalyses => Array.Empty<AnalysisKind>();

    public FutureClimateProjectionsChapter(
        bool included,
        string windRadialPath,
        string temperatureRadialPath,
        string precipRadialPath,
        string worldMapPath,
        bool hasClimateAnalogsPage)
    {
        Included = included;
        _windRadialPath = windRadialPath;
        _temperatureRadialPath = temperatureRadialPath;
        _precipRadialPath = precipRadialPath;
        _worldMapPath = worldMapPath;
        _hasClimateAnalogsPage = hasClimateAnalogsPage;
    }

    public void Emit(ReportContext ctx)
    {
        // An excluded chapter emits nothing, including the analogs page.
        if (!Included) return;

        // The content is built inside the callback, so the statistics reflect the global weather
        // data and insights when the page is drawn, not when the chapter was constructed. Black
        // serves the title, body and footer text, and Line serves only the rules.
        ctx.EmitPage((pageOrign, pageSlot) =>
        {
            DrawFutureClimateProjectionsPage(
                ctx.Doc, pageOrign, ctx.PageLayout, pageSlot,
                _windRadialPath, _temperatureRadialPath, _precipRadialPath,
                BuildFutureClimateProjectionContent(),
                ctx.Black, ctx.Black, ctx.Line, ctx.Black);
        });

        // The analogs page is only ever emitted after the dashboard page.
        if (_hasClimateAnalogsPage)
        {
            ctx.EmitPage((pageOrign, pageSlot) =>
            {
                DrawClimateAnalogsPage(
                    ctx.Doc, pageOrign, ctx.PageLayout, pageSlot,
                    _worldMapPath,
                    BuildClimateAnalogDescription(),
                    ctx.Black, ctx.Black, ctx.Line, ctx.Black);
            });
        }
    }

    // =========================================================================
    // Climate analogs page
    // =========================================================================
    internal static void DrawClimateAnalogsPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
        string worldMapBitmapPath, string climateAnalogDescription,
        ObjectAttributes titleAttr, ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        var O = pageOrigin;
        // The map is added before the chrome and text at the full page size in page units. The int
        // casts drop any fractional part of the width and height.
        ReportHelpers.ReportBitmapToLayoutPictureFrame(
            doc, worldMapBitmapPath,
            O + ReportPageRenderer.V(0, 0), new Size((int)L.PageWidth, (int)L.PageHeight), 0, false, "base");

        ReportPageRenderer.DrawPageChrome(doc, O, L, pageSlot,
            lineAttr, footerAttr);

        // Row 1: climate-analog description paragraphs. Capped at 92 mm so that
        // the paragraph never reaches into the right third of the content area (where
        // the climate-change chart sits) regardless of how many caption lines are produced.
        double bgBodyTableFont = L.Pt(12);
        double bgPagePaddingLeft = L.MarginLeft;
        double bgPageTextWidth = L.Scale(92);

        // The description wraps to the 92-unit width set above and starts 51 scaled units below
        // the page origin.
        ReportHelpers.ReportAddTextEntity(doc, climateAnalogDescription,
            O + ReportPageRenderer.V(bgPagePaddingLeft, -L.Scale(51)),
            L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", bgPageTextWidth, 0d, 10);

        // This label is bottom-justified at 106 scaled units down, so it sits above the chart
        // frame placed at 113.
        ReportHelpers.ReportAddTextEntity(doc, "Projections",
            O + ReportPageRenderer.V(bgPagePaddingLeft, -L.Scale(106)),
            bgBodyTableFont, titleAttr, TextJustification.BottomLeft, "Lato", 0d, 0d, 10);

        // Row 2: emission-scenario chart, anchored to the right third of the content
        // area. Landscape aspect (≈1.89:1) keeps it comfortably below the paragraph
        // height and above the footer rule.
        var bgTempChartPath = ReportResources.ExtractToTemp(
            "syrarix.Exporters.Report.Resources.map_temp_chart.png");
        // The frame is lifted 110 units along Z from its page position. Its 105 by 56 scaled size
        // gives the landscape aspect described above.
        ReportHelpers.ReportBitmapToLayoutPictureFrame(
            doc, bgTempChartPath,
            O + ReportPageRenderer.V(13, -L.Scale(113)) + new Vector3d(0, 0, 110),
            new Size((int)L.Scale(105), (int)L.Scale(56)),
            110, true, "overlay");

        var bgTempCaption =
            $"Global mean temperature against a 2005 baseline. The upper path assumes " +
            $"emissions keep rising – roughly +{1.5:0.0}\u00A0°C by 2050 and " +
            $"+{2.5:0.0}\u00A0°C by 2075 – while the lower assumes rapid mitigation; " +
            "shaded bands show the spread between various future climate predictions.";

        // This caption reuses the paragraph width, so both text blocks wrap to the same column at
        // the left margin.
        ReportHelpers.ReportAddTextEntity(doc, bgTempCaption,
            O + ReportPageRenderer.V(bgPagePaddingLeft, -L.Scale(174)),
            L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light",
            bgPageTextWidth, 0d, 10);
    }

    // =========================================================================
    // Future-climate page
    // =========================================================================
    internal static void DrawFutureClimateProjectionsPage(RhinoDoc doc, Point3d pageOrigin, ReportPageLayout L, int pageSlot,
        string windRadialBitmapPath, string temperatureRadialBitmapPath, string precipRadialBitmapPath,
        FutureClimateProjectionContent content,
        ObjectAttributes titleAttr, ObjectAttributes bodyAttr,
        ObjectAttributes lineAttr, ObjectAttributes footerAttr)
    {
        var O = pageOrigin;

        // The chrome is drawn before any page content.
        ReportPageRenderer.DrawPageChrome(doc, O, L, pageSlot,
            lineAttr, footerAttr);

        // ---- Row 1 layout ---------------------------------------------------
        // Title, then the Key Statistics header with the paragraph and table
        // below it.
        var pageTitleY  = L.LargeTitleY;
        // Y values are negative offsets from the page origin, and larger magnitudes sit lower on
        // the page. If Scale returned its input, the separator would span -45 to -85, covering the
        // four table rows computed below, which run from -45 down to -83.
        var keyHeaderY  = -L.Scale(48);
        var paragraphY  = -L.Scale(55);                                  // paragraph TopLeft
        var vertSepBody = -L.Scale(45);
        var vertSepEnd  = -L.Scale(85);

        // ---- Page title -----------------------------------------------------
        ReportHelpers.ReportAddTextEntity(doc, "Future Climate Projections",
            O + ReportPageRenderer.V(L.MarginLeft, pageTitleY),
            L.FontSizeLargeTitle, titleAttr, TextJustification.BottomLeft, "Lato");

        // ---- Key Statistics row -------------------------------------------
        double bodyTableFont = L.Pt(12);
        double headerOffset  = 0;
        double pagePaddingLeft = L.MarginLeft;

        // (1) Vertical line between paragraph and table
        double vertSepX = L.MarginLeft + L.ContentWidth / 2;
        ReportHelpers.ReportAddLine(doc,
            O + ReportPageRenderer.V(vertSepX, vertSepBody),
            O + ReportPageRenderer.V(vertSepX, vertSepEnd),
            lineAttr);

        // (2) Key Statistics header above column 1
        ReportHelpers.ReportAddTextEntity(doc, "Key Statistics",
            O + ReportPageRenderer.V(pagePaddingLeft, keyHeaderY),
            bodyTableFont, titleAttr, TextJustification.BottomLeft, "Lato");

        // (3) Paragraph (column 1)
        double paragraphWidthMm = Math.Min(L.Scale(110), vertSepX - L.MarginLeft - L.Scale(4));
        ReportHelpers.ReportAddTextEntity(doc, content.Summary,
            O + ReportPageRenderer.V(L.MarginLeft, paragraphY),
            L.FontSizeBody, bodyAttr, TextJustification.TopLeft, "Lato Light", paragraphWidthMm);

        // (4) Four-row table (column 2)
        var rows = content.KeyStatistics;
        // The icon order matches the KeyStatistics order built in
        // BuildFutureClimateProjectionContent: temperature, wind, humidity, precipitation. Because
        // there are four keys, the rows array may hold at most four entries.
        var iconKeys = new[]
        {
            "syrarix.Exporters.Report.Resources.icon_ctemp.png",
            "syrarix.Exporters.Report.Resources.icon_cwind.png",
            "syrarix.Exporters.Report.Resources.icon_chumid.png",
            "syrarix.Exporters.Report.Resources.icon_crain.png"
        };
        // The table X positions 167 and 178 are used as given, without L.Scale, while the icon
        // size and row spacing are scaled.
        double tableX      = 167 + headerOffset;
        double iconSizeMm  = L.Scale(8);
        double iconHalfMm  = iconSizeMm / 2;
        double textXMm     = 178;
        double rightEdgeMm = L.PageWidth - L.MarginRight;
        double tableWidthMm = rightEdgeMm - textXMm;
        // With an unscaled layout the icon is 8 and the spacing is 10. The first icon then sits at
        // -48 + 4 - 1 = -45, and the rows follow at -55, -65 and -75.
        double firstIconY  = keyHeaderY + iconSizeMm / 2 - L.Scale(1);
        double rowSpacing  = iconSizeMm + L.Scale(2);

        for (int i = 0; i < rows.Length; i++)
        {
            double iconY = firstIconY - i * rowSpacing;
            // Text is placed half an icon below the icon's Y and middle-justified, so the text for
            // the first row sits at -49 with the numbers above.
            double textY = iconY - iconHalfMm;
            // Each icon resource is extracted to a temp file every time the page is drawn.
            var iconPath = ReportResources.ExtractToTemp(iconKeys[i]);
            // The int casts truncate the scaled icon size, so 8.7 becomes an 8 by 8 frame.
            ReportHelpers.ReportBitmapToLayoutPictureFrame(doc, iconPath,
                O + ReportPageRenderer.V(tableX, iconY),
                new Size((int)iconSizeMm, (int)iconSizeMm),
                0, true, null);
            ReportHelpers.ReportAddTextEntity(doc, rows[i],
                O + ReportPageRenderer.V(textXMm, textY),
                L.FontSizeBody, bodyAttr, TextJustification.MiddleLeft, "Lato Light", tableWidthMm);
        }

        // ---- Row 2 layout ----------------------------------------------------
        // Three columns: a title, the radial chart (or a placeholder message)
        // and a caption for wind, temperature and precipitation.
        var captionY     = -L.Scale(106.5);
        var r2ImageY     = -L.Scale(174);
        // Row 2 splits the content width into three equal columns centred at margin + (idx + 0.5)
        // × width. For example, a margin of 20 and a column width of 80 give centres of 60, 140
        // and 220.
        var captionWidth = L.ContentWidth / 3;

        var col3Titles   = new[] { "Wind Patterns", "Temperature", "Precipitation" };
        var col3Paths    = new[] { windRadialBitmapPath, temperatureRadialBitmapPath, precipRadialBitmapPath };
        // Only a null path produces the message. An empty path matches neither branch below, so
        // the image area stays empty while the title and caption still draw.
        var col3Messages = new[]
        {
            windRadialBitmapPath       == null ? "Not yet available" : null,
            temperatureRadialBitmapPath == null ? "Not yet available" : null,
            precipRadialBitmapPath     == null ? "Not yet available" : null
        };
        var col3Captions = new[]
        {
            content.WindCaption,
            content.TemperatureCaption,
            content.PrecipitationCaption
        };

        // The image top is at -110 and its height is 60, so its bottom is at -170. The placeholder
        // is centred at -140, midway between them, and the caption starts at -174, just below the
        // image.
        var col3ImageHeight = L.Scale(60);
        var imageTopY       = -L.Scale(110);
        var imageOffsetY    = -L.Scale(140);
        for (int idx = 0; idx < 3; idx++)
        {
            double centerX = L.MarginLeft + idx * captionWidth + captionWidth / 2;

            // Title above image
            ReportHelpers.ReportAddTextEntity(doc, col3Titles[idx],
                O + ReportPageRenderer.V(centerX, captionY),
                bodyTableFont, titleAttr, TextJustification.BottomCenter, "Lato");

            // Image
            if (!string.IsNullOrEmpty(col3Paths[idx]))
            {
                double imgH = col3ImageHeight;
                // The width follows the bitmap's aspect ratio, so the chart is centred by
                // offsetting its left edge by half that width.
                double imgW = ChartWidthForHeight(col3Paths[idx], col3ImageHeight);
                ReportPageRenderer.DrawSizedImage(doc, col3Paths[idx],
                    O + ReportPageRenderer.V(centerX - imgW / 2, imageTopY),
                    imgW, imgH);
            }
            else if (!string.IsNullOrEmpty(col3Messages[idx]))
            {
                ReportHelpers.ReportAddTextEntity(doc, col3Messages[idx],
                    O + ReportPageRenderer.V(centerX, imageOffsetY),
                    L.FontSizeBody, bodyAttr, TextJustification.MiddleCenter, "Lato Light");
            }

            // Caption below image
            ReportHelpers.ReportAddTextEntity(doc, col3Captions[idx],
                O + ReportPageRenderer.V(centerX, r2ImageY),
                L.FontSizeBody, bodyAttr, TextJustification.TopCenter, "Lato Light",
                captionWidth);
        }
    }

    // ---- Climate data builders --------------------------------------------

    /// <summary>
    /// Width that keeps the bitmap's aspect ratio at the given height.
    /// </summary>
    private static double ChartWidthForHeight(string bitmapPath, double targetHeight)
    {
        // The bitmap is opened from disk only to read its size and is disposed afterwards.
        // Math.Max keeps a zero height from dividing by zero. For example, an 800 × 600 image at
        // height 60 gives 60 × 1.333 = 80.
        using (var img = Image.FromFile(bitmapPath))
        {
            double ratio = (double)img.Width / Math.Max(1, img.Height);
            return targetHeight * ratio;
        }
    }

    private static FutureClimateProjectionContent BuildFutureClimateProjectionContent()
    {
        // Missing data becomes an empty array. Daily rows are kept only if at least one
        // temperature is finite, so a day with rainfall but no temperature does not reach the
        // precipitation builders.
        var dailyRows = SyrarixData.GlobalSettings.WeatherData?
            .Where(d => ReportWeatherFormat.IsFinite(d.AvgTemp) || ReportWeatherFormat.IsFinite(d.MinTemp) || ReportWeatherFormat.IsFinite(d.MaxTemp))
            .ToArray() ?? Array.Empty<DailyWeather>();
        var hourlyRows = SyrarixData.GlobalSettings.HourlyWeatherData?
            .Where(h => ReportWeatherFormat.IsFinite(h.WindSpeed) || ReportWeatherFormat.IsFinite(h.RelativeHumidity))
            .ToArray() ?? Array.Empty<HourlyWeatherData>();

        // The AI summary is used when it yields any text. Otherwise a fixed generic paragraph
        // fills the slot.
        var summary = ExtractFutureClimateSummary(SyrarixAIService.Instance.SiteInsights?.Summary);
        if (string.IsNullOrWhiteSpace(summary))
        {
            summary = "Future climate conditions are summarized through annual temperature, wind, humidity, and precipitation patterns. These indicators help identify early design priorities for thermal comfort, ventilation, shading, and stormwater resilience before moving into topic-specific analysis.";
        }

        // These four statistics must stay in this order to line up with the four icons on the
        // dashboard table.
        var temperatureStat = BuildTemperatureStat(dailyRows);
        var windStat = BuildWindStat(dailyRows, hourlyRows);
        var humidityStat = BuildHumidityStat(hourlyRows);
        var precipitationStat = BuildPrecipitationStat(dailyRows, hourlyRows);

        return new FutureClimateProjectionContent(
            summary,
            new[]
            {
                temperatureStat,
                windStat,
                humidityStat,
                precipitationStat
            },
            BuildWindCaption(dailyRows, hourlyRows),
            BuildTemperatureCaption(dailyRows),
            BuildPrecipitationCaption(dailyRows, hourlyRows));
    }

    private static string ExtractFutureClimateSummary(string? insightSummary)
    {
        // A null or blank insight returns an empty string, which makes the caller use its generic
        // paragraph.
        if (string.IsNullOrWhiteSpace(insightSummary)) return string.Empty;

        // All line endings are normalised to '\n' first, so the split below sees one separator.
        var text = insightSummary.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Everything from the first "Key Strategies", matched case-insensitively, onward is
        // dropped, keeping only the text before it.
        var keyStrategiesIndex = text.IndexOf("Key Strategies", StringComparison.OrdinalIgnoreCase);
        if (keyStrategiesIndex >= 0) text = text.Substring(0, keyStrategiesIndex);

        // Bold markers and "[Text]" tokens are removed. Leading and trailing spaces, newlines and
        // colons are trimmed, so a dangling "Summary:" colon disappears.
        text = text
            .Replace("**", string.Empty)
            .Replace("[Text]", string.Empty)
            .Trim(' ', '\n', ':');

        // Blank lines and lines starting with '#' are discarded before the rest are joined with
        // single spaces into one paragraph.
        var lines = text
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
            .ToArray();

        // The paragraph is capped at 520 characters, ending on a sentence where possible.
        return LimitToSentenceBoundary(string.Join(" ", lines), 520);
    }

    private static string LimitToSentenceBoundary(string text, int maxLength)
    {
        // Text at or under the limit is returned unchanged.
        if (text.Length <= maxLength) return text;

        // The search runs backward from index maxLength - 1 for the last '.', '!' or '?' inside
        // the limit.
        int sentenceEnd = text.LastIndexOfAny(new[] { '.', '!', '?' }, maxLength - 1);
        // The cut at the punctuation is only accepted past the halfway point. With a limit of 520
        // and a last period at index 400, the first 401 characters are kept. A period at 200 fails
        // this test.
        if (sentenceEnd > maxLength / 2) return text.Substring(0, sentenceEnd + 1).Trim();

        // The hard cut keeps the first maxLength characters and adds "...", so the result can be
        // up to three characters longer than maxLength.
        return text.Substring(0, maxLength).TrimEnd() + "...";
    }

    private static string BuildTemperatureStat(IReadOnlyList<DailyWeather> days)
    {
        // Average, minimum and maximum are filtered independently, so each uses every day where
        // that field is finite. The stat needs at least one such day for each of the three.
        var avgRows = days.Where(d => ReportWeatherFormat.IsFinite(d.AvgTemp)).ToArray();
        var minRows = days.Where(d => ReportWeatherFormat.IsFinite(d.MinTemp)).ToArray();
        var maxRows = days.Where(d => ReportWeatherFormat.IsFinite(d.MaxTemp)).ToArray();
        if (avgRows.Length == 0 || minRows.Length == 0 || maxRows.Length == 0)
        {
            return "Temperature data unavailable";
        }

        // Values use the current culture, so the decimal separator follows the user's locale.
        var avg = avgRows.Average(d => d.AvgTemp).ToString("F1", CultureInfo.CurrentCulture);
        var min = minRows.Min(d => d.MinTemp).ToString("F1", CultureInfo.CurrentCulture);
        var max = maxRows.Max(d => d.MaxTemp).ToString("F1", CultureInfo.CurrentCulture);
        return $"Average temperature {avg} °C | Range {min} to {max} °C";
    }

    private static string BuildWindStat(IReadOnlyList<DailyWeather> days, IReadOnlyList<HourlyWeatherData> hours)
    {
        // Hourly wind is preferred. Negative speeds are excluded along with non-finite ones.
        var hourlyWind = hours.Where(h => ReportWeatherFormat.IsFinite(h.WindSpeed) && h.WindSpeed >= 0d).ToArray();
        // The daily fallback projects to nullable values. When no day qualifies, DefaultIfEmpty
        // yields a single null and Average or Max returns null, which leads to the "unavailable"
        // line below.
        double? avg = hourlyWind.Length > 0
            ? hourlyWind.Average(h => h.WindSpeed)
            : days.Where(d => ReportWeatherFormat.IsFinite(d.AvgWindSpeed)).Select(d => (double?)d.AvgWindSpeed).DefaultIfEmpty().Average();
        double? max = hourlyWind.Length > 0
            ? hourlyWind.Max(h => h.WindSpeed)
            : days.Where(d => ReportWeatherFormat.IsFinite(d.MaxWindSpeed)).Select(d => (double?)d.MaxWindSpeed).DefaultIfEmpty().Max();
        // The dominant direction comes from the same source as the speeds: hourly rows when any
        // qualify, otherwise daily rows.
        double? dominant = hourlyWind.Length > 0 ? WeatherStatsCalculator.DominantWindDegrees(hourlyWind) : DominantDailyWindDegrees(days);

        // The dominant direction is optional. When it is null, the line still shows the average
        // and maximum without the "Dominant" part.
        if (avg == null || max == null) return "Wind data unavailable";

        var dominantText = dominant.HasValue ? $" | Dominant {ReportWeatherFormat.DirectionLabel(dominant.Value)}" : string.Empty;
        return $"Average wind {avg.Value.ToString("F1", CultureInfo.CurrentCulture)} m/s | " +
               $"Max {max.Value.ToString("F1", CultureInfo.CurrentCulture)} m/s{dominantText}";
    }

    private static string BuildHumidityStat(IReadOnlyList<HourlyWeatherData> hours)
    {
        // Only finite readings between 0 and 100 inclusive are averaged.
        var values = hours.Where(h => ReportWeatherFormat.IsFinite(h.RelativeHumidity) && h.RelativeHumidity >= 0 && h.RelativeHumidity <= 100).Select(h => h.RelativeHumidity).ToArray();
        if (values.Length == 0) return "Humidity data unavailable";

        // Math.Round defaults to rounding halves to even, so 62.5 shows as 62 and 63.5 shows as
        // 64.
        return "Average humidity " + Math.Round(values.Average()).ToString("F0", CultureInfo.CurrentCulture) + "%";
    }

    private static string BuildPrecipitationStat(IReadOnlyList<DailyWeather> days, IReadOnlyList<HourlyWeatherData> hours)
    {
        // This shares AnnualPrecipitation with the precipitation caption, so the stat and the
        // caption always show the same total.
        var annualPrecip = AnnualPrecipitation(days, hours);
        if (annualPrecip == null) return "Precipitation data unavailable";

        return "Annual precipitation " + annualPrecip.Value.ToString("F0", CultureInfo.CurrentCulture) + " mm";
    }

    private static string BuildWindCaption(IReadOnlyList<DailyWeather> days, IReadOnlyList<HourlyWeatherData> hours)
    {
        // This repeats BuildWindStat's source choice, so the caption and the statistic describe
        // the same data.
        var hourlyWind = hours.Where(h => ReportWeatherFormat.IsFinite(h.WindSpeed) && h.WindSpeed >= 0d).ToArray();
        var dominant = hourlyWind.Length > 0 ? WeatherStatsCalculator.DominantWindDegrees(hourlyWind) : DominantDailyWindDegrees(days);
        var avgWind = hourlyWind.Length > 0
            ? hourlyWind.Average(h => h.WindSpeed)
            : days.Where(d => ReportWeatherFormat.IsFinite(d.AvgWindSpeed)).Select(d => (double?)d.AvgWindSpeed).DefaultIfEmpty().Average();
        // Both the direction and the speed are needed for the specific caption. Otherwise a
        // generic sentence is returned.
        if (dominant.HasValue && avgWind.HasValue)
        {
            // The direction label is lowercased, so "North-East" reads "north-east" within the
            // sentence.
            return $"Prevailing {ReportWeatherFormat.DirectionLabel(dominant.Value).ToLowerInvariant()} winds average " +
                   $"{avgWind.Value.ToString("F1", CultureInfo.CurrentCulture)} m/s, informing ventilation paths " +
                   "and exposed-edge shelter.";
        }

        return "Wind patterns identify ventilation opportunities and exposed edges that may need shelter.";
    }

    private static string BuildTemperatureCaption(IReadOnlyList<DailyWeather> days)
    {
        var minTemps = days.Where(d => ReportWeatherFormat.IsFinite(d.MinTemp)).ToArray();
        var maxTemps = days.Where(d => ReportWeatherFormat.IsFinite(d.MaxTemp)).ToArray();
        // The span is given only when both a finite minimum and a finite maximum exist.
        if (minTemps.Length > 0 && maxTemps.Length > 0)
        {
            var min = minTemps.Min(d => d.MinTemp).ToString("F1", CultureInfo.CurrentCulture);
            var max = maxTemps.Max(d => d.MaxTemp).ToString("F1", CultureInfo.CurrentCulture);
            return $"Annual temperatures span {min} to {max} °C, pointing to seasonal shading " +
                   "and thermal regulation.";
        }

        return "Temperature patterns point to seasonal shading, passive gain, and envelope regulation priorities.";
    }

    private static string BuildPrecipitationCaption(IReadOnlyList<DailyWeather> days, IReadOnlyList<HourlyWeatherData> hours)
    {
        var annual = AnnualPrecipitation(days, hours);
        var wettestMonth = WettestMonth(days);
        // There are three tiers: total with wettest month, total alone, or a generic sentence when
        // there is no total.
        if (annual != null && !string.IsNullOrEmpty(wettestMonth))
        {
            return $"{annual.Value.ToString("F0", CultureInfo.CurrentCulture)} mm annual rainfall, " +
                   $"with {wettestMonth} as the wettest month, should guide infiltration and overflow routing.";
        }

        if (annual != null)
            return $"{annual.Value.ToString("F0", CultureInfo.CurrentCulture)} mm annual rainfall should guide infiltration, storage, and overflow routing.";

        return "Rainfall patterns should guide infiltration, landscape storage, and overflow routing.";
    }

    private static double? AnnualPrecipitation(IReadOnlyList<DailyWeather> days, IReadOnlyList<HourlyWeatherData> hours)
    {
        // Daily precipitation takes precedence and is summed over every valid row supplied, not
        // limited to one calendar year. The hourly rows are consulted only when no daily value
        // qualifies.
        var dailyTotal = days.Where(d => ReportWeatherFormat.IsFinite(d.Precipitation) && d.Precipitation >= 0d).ToArray();
        if (dailyTotal.Length > 0) return dailyTotal.Sum(d => d.Precipitation);

        // When neither source has a finite, non-negative value, the result is null and the callers
        // fall back to their text.
        var hourlyRain = hours.Where(h => ReportWeatherFormat.IsFinite(h.LiquidPrecipitationDepth) && h.LiquidPrecipitationDepth >= 0d).ToArray();
        return hourlyRain.Length > 0 ? hourlyRain.Sum(h => h.LiquidPrecipitationDepth) : null;
    }

    private static string? WettestMonth(IReadOnlyList<DailyWeather> days)
    {
        // Rows are grouped by calendar month across all years together. In a tie, the month seen
        // first in the data wins, because the descending sort is stable.
        var monthly = days
            .Where(d => ReportWeatherFormat.IsFinite(d.Precipitation) && d.Precipitation >= 0d)
            .GroupBy(d => d.Date.Month)
            .Select(g => new { Month = g.Key, Total = g.Sum(d => d.Precipitation) })
            .OrderByDescending(g => g.Total)
            .FirstOrDefault();

        // Month names come from the invariant culture, so they are in English regardless of the
        // user's locale.
        return monthly == null ? null : CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(monthly.Month);
    }

    private static double? DominantDailyWindDegrees(IReadOnlyList<DailyWeather> days)
    {
        // Days with an average wind speed below 0.5 are excluded. The most frequent direction
        // label wins, and ties go to the label with the lowest DirectionOrder.
        var dominant = days
            .Where(d => ReportWeatherFormat.IsFinite(d.PredominantWindDirection) &&
                        ReportWeatherFormat.IsFinite(d.AvgWindSpeed) &&
                        d.AvgWindSpeed >= 0.5d)
            .Select(d => ReportWeatherFormat.DirectionLabel(d.PredominantWindDirection))
            .GroupBy(label => label)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => ReportWeatherFormat.DirectionOrder(group.Key))
            .Select(group => group.Key)
            .FirstOrDefault();

        // Each of the eight labels maps to its compass bearing in degrees. Any other label, or
        // none when no day qualified, gives null.
        return dominant switch
        {
            "North" => 0,
            "North-East" => 45,
            "East" => 90,
            "South-East" => 135,
            "South" => 180,
            "South-West" => 225,
            "West" => 270,
            "North-West" => 315,
            _ => null
        };
    }

    /// <summary>
    /// Builds a one-paragraph caption for the climate analogs page.
    /// Returns a friendly placeholder when no AI "What If?" analog results are available.
    /// </summary>
    private static string BuildClimateAnalogDescription()
    {
        var insights = SyrarixAIService.Instance.SiteInsights;
        var parts = new List<string>();

        // --- Climate analog city names ---
        var citiesPart = string.Empty;
        var analog2050 = insights?.ClimateAnalog2050;
        // A year's city is mentioned only when its analog exists, is not flagged NoAnalogExists
        // and has a non-blank name.
        if (analog2050 is not null && !analog2050.NoAnalogExists && !string.IsNullOrWhiteSpace(analog2050.CityName))
            parts.Add($"2050 conditions resemble {analog2050.CityName}");

        var analog2075 = insights?.ClimateAnalog2075;
        if (analog2075 is not null && !analog2075.NoAnalogExists && !string.IsNullOrWhiteSpace(analog2075.CityName))
            parts.Add($"2075 conditions resemble {analog2075.CityName}");

        // Found cities are joined with ", " and end with a period, for example "2050 conditions
        // resemble A, 2075 conditions resemble B.".
        if (parts.Count > 0)
            citiesPart = string.Join(", ", parts) + ".";
        else
            citiesPart = "Projected analog cities are unavailable for this report.";

        // The explanatory sentence is appended in every case, after either the city sentence or
        // the unavailable notice.
        return citiesPart + " " +
               "Climate analogs translate projected weather into familiar places, helping the team ask " +
               "what construction, planting, shading, and public-space strategies already work under a similar thermal and rainfall regime.";
    }
}
