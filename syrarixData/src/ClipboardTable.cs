/*
 * Models an immutable table as a header list plus rows whose cell counts must equal the header
 * count. Each row also carries an optional summary flag and accent colour. Both constructors copy
 * their input lists into read-only wrappers, so later edits to the caller's lists do not reach the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace syrarix.Data;

public sealed class ClipboardTable
{
    public IReadOnlyList<string> Headers { get; }
    public IReadOnlyList<ClipboardTableRow> Rows { get; }

    public ClipboardTable(IReadOnlyList<string> headers, IReadOnlyList<ClipboardTableRow> rows)
    {
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(rows);

        // At least one column is required, but a table with zero rows is allowed.
        if (headers.Count == 0)
            throw new ArgumentException("Clipboard tables must contain at least one column.", nameof(headers));

        Headers = new ReadOnlyCollection<string>(headers.ToList());
        Rows = new ReadOnlyCollection<ClipboardTableRow>(rows.ToList());

        // The check runs on the copied rows, so a mismatched row makes construction throw with
        // both counts in the message.
        foreach (var row in Rows)
        {
            if (row.Cells.Count != Headers.Count)
                throw new ArgumentException(
                    $"Clipboard row has {row.Cells.Count} cells but the table defines {Headers.Count} headers.",
                    nameof(rows));
        }
    }
}

public sealed class ClipboardTableRow
{
    public IReadOnlyList<string> Cells { get; }
    public bool IsSummary { get; }
    /// <summary>
    /// Stored exactly as given; no format check is made here.
    /// </summary>
    public string? AccentColorHex { get; }

    public ClipboardTableRow(IReadOnlyList<string> cells, bool isSummary = false, string? accentColorHex = null)
    {
        ArgumentNullException.ThrowIfNull(cells);

        Cells = new ReadOnlyCollection<string>(cells.ToList());
        IsSummary = isSummary;
        AccentColorHex = accentColorHex;
    }
}
