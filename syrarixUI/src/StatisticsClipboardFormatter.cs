/*
 * Turns an AnalysisStatisticsResult into a ClipboardTable with three headers (statistic, area with
 * the unit label filled in, percentage) and one row per item, in result order. Each row holds the
 * label, the area shown to at most three decimals, and the percentage shown to at most two. Total
 * rows are flagged and get no colour; every other row carries its colour as hex RGB. Numbers use
 * the current culture, so the decimal separator follows the user's locale.
 */
using System.Globalization;
using syrarix.Data;
using syrarix.Data.Statistics;

namespace syrarix.UI;

/// <summary>
/// 解析結果をクリップボード用テーブルへ変換する責務を持つ。
/// </summary>
internal static class StatisticsClipboardFormatter
{
    public static ClipboardTable CreateTable(
        AnalysisStatisticsResult result,
        string areaUnitLabel)
    {
        ArgumentNullException.ThrowIfNull(result);

        IReadOnlyList<string> headers = new[]
        {
            Strings.Statistic_Label,
            string.Format(
                CultureInfo.CurrentCulture,
                Strings.AreaSqM_Label,
                areaUnitLabel),
            Strings.Percent_Label,
        };

        var rows = result.Items
            .Select(CreateRow)
            .ToList();

        return new ClipboardTable(headers, rows);
    }

    private static ClipboardTableRow CreateRow(AnalysisStatistic statistic)
    {
        IReadOnlyList<string> values = new[]
        {
            statistic.Label,
            FormatNumber(statistic.AreaSqM, "0.###"),
            FormatPercentage(statistic),
        };

        return new ClipboardTableRow(
            values,
            statistic.IsTotalRow,
            statistic.IsTotalRow ? null : ToHex(statistic.ColorArgb));
    }

    private static string FormatPercentage(AnalysisStatistic statistic)
    {
        // A total row whose percentage is zero or below gets an empty cell; other rows still print
        // 0 as "0".
        if (statistic.IsTotalRow && statistic.Percentage <= 0)
        {
            return string.Empty;
        }

        return FormatNumber(statistic.Percentage, "0.##");
    }

    private static string FormatNumber(double value, string format)
    {
        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The alpha byte is dropped, so 0x80FF8000 gives red FF, green 80, blue 00, which is
    /// "#FF8000".
    /// </summary>
    private static string ToHex(int argb)
    {
        byte red = (byte)((argb >> 16) & 0xFF);
        byte green = (byte)((argb >> 8) & 0xFF);
        byte blue = (byte)(argb & 0xFF);

        return $"#{red:X2}{green:X2}{blue:X2}";
    }
}
