using System.Globalization;
using System.Text.RegularExpressions;

namespace syrarix.Exporters.Report;

// Number formatting for report labels.
static class ReportNumberFormat
{
    // Replaces the en dash of statistics labels with " to ".
    internal static string StatisticLabel(string label) =>
        Regex.Replace(label, @"\s*–\s*", " to ");

    // Shows decimal numbers with the current culture's decimal separator.
    internal static string? GradientLabel(string? label)
        => label is null ? null : Regex.Replace(label,
            @"(?<![\d.,])\d+\.\d+(?![\d.,])", match =>
               decimal.TryParse(match.Value, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out decimal result)
                   ? result.ToString(CultureInfo.CurrentCulture)
                   : match.Value);
}
