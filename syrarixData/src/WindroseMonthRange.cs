/*
 * Holds an inclusive month range that may wrap past December. Both months must be 1 to 12, and the
 * optional name is trimmed.
 */
using System;

namespace syrarix.Data;

public sealed record WindRoseMonthRange
{
    public WindRoseMonthRange(int startMonth, int endMonth, string name = "")
    {
        if (startMonth is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(startMonth));
        }

        if (endMonth is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(endMonth));
        }

        StartMonth = startMonth;
        EndMonth = endMonth;
        Name = name?.Trim() ?? string.Empty;
    }

    public int StartMonth { get; }

    public int EndMonth { get; }

    public string Name { get; }

    /// <summary>
    /// When StartMonth exceeds EndMonth the range wraps. With 11 to 2, month 12 passes because 12
    /// &gt;= 11, month 5 fails, and month 0 always fails.
    /// </summary>
    public bool ContainsMonth(int month) =>
        month is >= 1 and <= 12 &&
        (StartMonth <= EndMonth
            ? month >= StartMonth && month <= EndMonth
            : month >= StartMonth || month <= EndMonth);

    /// <summary>
    /// Month names come from the invariant culture and are joined by an en dash with thin spaces,
    /// for example "November – February". A single-month range shows just one name.
    /// </summary>
    public string Label =>
        StartMonth == EndMonth
            ? System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(StartMonth)
            : $"{System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(StartMonth)}\u2009–\u2009{System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(EndMonth)}";
}
