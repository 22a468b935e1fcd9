/*
 * Puts a ClipboardTable on the Windows clipboard in several formats at once, so the paste target
 * can choose one it understands. The formats are tab-separated text (ANSI and Unicode), CSV and
 * HTML. The text builders write the header row first and then each row's cells, with CRLF between
 * rows. The HTML format wraps a styled table fragment in a Version/StartHTML header whose byte
 * offsets tell readers where the document and the fragment lie.
 */
using System.Text;
using syrarix.Data;
using syrarix.Data.Interfaces;
using System.Windows.Forms;

namespace syrarix.Services;

internal sealed class WindowsClipboardService : IClipboardService
{
    /// <summary>
    /// Used only to count UTF-8 bytes of the HTML for the header offsets.
    /// </summary>
    private static readonly UTF8Encoding HtmlEncoding = new(encoderShouldEmitUTF8Identifier: false);

    public void SetTable(ClipboardTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        var plainText = BuildTsv(table);
        var data = new DataObject();
        data.SetText(plainText, TextDataFormat.Text);
        data.SetText(plainText, TextDataFormat.UnicodeText);
        data.SetData(DataFormats.CommaSeparatedValue, BuildCsv(table));
        data.SetData(DataFormats.Html, BuildHtmlClipboardFormat(table));

        // With copy set to true the data stays on the clipboard after the application exits.
        Clipboard.SetDataObject(data, copy: true);
    }

    private static string BuildTsv(ClipboardTable table)
    {
        var builder = new StringBuilder();
        AppendTsvRow(builder, table.Headers);
        foreach (var row in table.Rows)
        {
            AppendTsvRow(builder, row.Cells);
        }

        return builder.ToString();
    }

    private static void AppendTsvRow(StringBuilder builder, IReadOnlyList<string> cells)
    {
        // The separator goes before every row except the first, so there is no trailing CRLF; an
        // empty header list leaves the builder empty, so the first data row then gets no leading
        // CRLF.
        if (builder.Length > 0)
        {
            builder.Append("\r\n");
        }

        builder.Append(string.Join("\t", cells));
    }

    private static string BuildCsv(ClipboardTable table)
    {
        var builder = new StringBuilder();
        AppendCsvRow(builder, table.Headers);
        foreach (var row in table.Rows)
        {
            AppendCsvRow(builder, row.Cells);
        }

        return builder.ToString();
    }

    private static void AppendCsvRow(StringBuilder builder, IReadOnlyList<string> cells)
    {
        if (builder.Length > 0)
        {
            builder.Append("\r\n");
        }

        for (var index = 0; index < cells.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(',');
            }

            AppendCsvCell(builder, cells[index]);
        }
    }

    private static void AppendCsvCell(StringBuilder builder, string cell)
    {
        // A cell holding a comma, quote, CR or LF is wrapped in quotes with inner quotes doubled,
        // e.g. a,"b" becomes "a,""b""".
        var requiresQuoting = cell.Contains(',') || cell.Contains('"') || cell.Contains('\r') || cell.Contains('\n');
        if (!requiresQuoting)
        {
            builder.Append(cell);
            return;
        }

        builder.Append('"');
        builder.Append(cell.Replace("\"", "\"\""));
        builder.Append('"');
    }

    private static string BuildHtmlClipboardFormat(ClipboardTable table)
    {
        var htmlFragment = BuildHtmlFragment(table);
        var html = "<html><body><!--StartFragment-->" + htmlFragment + "<!--EndFragment--></body></html>";
        // Each placeholder and each D10 value is exactly ten digits, so this template has the same
        // length as the final header (105 bytes), and html starts right after it.
        const string headerTemplate = "Version:1.0\r\nStartHTML:0000000000\r\nEndHTML:0000000000\r\nStartFragment:0000000000\r\nEndFragment:0000000000\r\n";

        var htmlStart = Encoding.ASCII.GetByteCount(headerTemplate);
        // The prefix "<html><body><!--StartFragment-->" is 32 bytes, so the fragment starts at 105
        // + 32 = 137.
        var fragmentStart = htmlStart + HtmlEncoding.GetByteCount("<html><body><!--StartFragment-->");
        var fragmentEnd = fragmentStart + HtmlEncoding.GetByteCount(htmlFragment);
        // The offsets are UTF-8 byte counts, not character counts, so any non-ASCII text in the
        // cells shifts the fragment end and EndHTML by more than one per character.
        var htmlEnd = htmlStart + HtmlEncoding.GetByteCount(html);

        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n{4}",
            htmlStart,
            htmlEnd,
            fragmentStart,
            fragmentEnd,
            html);
    }

    private static string BuildHtmlFragment(ClipboardTable table)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<table style=\"border-collapse:collapse;font-family:Segoe UI,Arial,sans-serif;font-size:10pt;\">");
        builder.AppendLine("<thead>");
        builder.AppendLine("<tr>");
        // This empty, narrow header cell sits above the accent-colour cell that every body row
        // begins with.
        builder.AppendLine("<th style=\"border:1px solid #d9d9d9;background:#f3f3f3;padding:0;width:14px;min-width:14px;\">&nbsp;</th>");
        foreach (var header in table.Headers)
        {
            builder.Append("<th style=\"border:1px solid #d9d9d9;background:#f3f3f3;padding:6px 8px;text-align:left;font-weight:600;\">");
            // Header and cell text is HTML-encoded so characters such as < and & show literally.
            builder.Append(System.Net.WebUtility.HtmlEncode(header));
            builder.AppendLine("</th>");
        }

        builder.AppendLine("</tr>");
        builder.AppendLine("</thead>");
        builder.AppendLine("<tbody>");

        foreach (var row in table.Rows)
        {
            builder.Append("<tr");
            if (row.IsSummary)
            {
                builder.Append(" style=\"font-weight:600;\"");
            }

            builder.AppendLine(">");
            // The accent value goes into the style unchanged; a null or whitespace value falls
            // back to transparent.
            var accentColor = string.IsNullOrWhiteSpace(row.AccentColorHex) ? "transparent" : row.AccentColorHex;
            builder.Append("<td style=\"border:1px solid #d9d9d9;padding:0;width:14px;min-width:14px;background:");
            builder.Append(accentColor);
            builder.AppendLine(";\"></td>");
            for (var index = 0; index < row.Cells.Count; index++)
            {
                var cellStyle = new StringBuilder("border:1px solid #d9d9d9;padding:6px 8px;");
                // The first cell of a row is left-aligned and every later cell is right-aligned.
                cellStyle.Append(index == 0 ? "text-align:left;" : "text-align:right;");

                builder.Append("<td style=\"");
                builder.Append(cellStyle);
                builder.Append("\">");
                builder.Append(System.Net.WebUtility.HtmlEncode(row.Cells[index]));
                builder.AppendLine("</td>");
            }

            builder.AppendLine("</tr>");
        }

        builder.AppendLine("</tbody>");
        builder.AppendLine("</table>");
        return builder.ToString();
    }
}
