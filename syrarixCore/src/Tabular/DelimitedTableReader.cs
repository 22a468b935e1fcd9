using System.Text;

namespace syrarix.Core.Tabular;

/// <summary>A small, already-parsed view of a tabular text file — headers plus string rows.</summary>
public sealed class DelimitedTable
{
    public DelimitedTable(string filePath, char delimiter, bool hasHeaderRow,
        IReadOnlyList<string> headers, IReadOnlyList<string[]> rows, bool sampleTruncated)
    {
        FilePath = filePath ?? string.Empty;
        Delimiter = delimiter;
        HasHeaderRow = hasHeaderRow;
        Headers = headers ?? Array.Empty<string>();
        Rows = rows ?? Array.Empty<string[]>();
        SampleTruncated = sampleTruncated;
    }

    public string FilePath { get; }
    /// <summary>Detected delimiter: ',', ';', '\t', '|' or ' ' (whitespace-aligned columns).</summary>
    public char Delimiter { get; }
    /// <summary>True when the first record looks like a header row (text where data rows are numeric).</summary>
    public bool HasHeaderRow { get; }
    /// <summary>Column headers — the header row when present, otherwise synthesized "Column N" names.</summary>
    public IReadOnlyList<string> Headers { get; }
    /// <summary>Data rows, each normalized to <see cref="ColumnCount"/> values.</summary>
    public IReadOnlyList<string[]> Rows { get; }
    /// <summary>True when the source had more rows than the sample cap and only the first N were read.</summary>
    public bool SampleTruncated { get; }

    public int ColumnCount => Headers.Count;
}

/// <summary>
/// Reader for delimiter-separated text tables (CSV / TSV / DAT / TXT / point dumps). RFC 4180 quoted fields,
/// embedded newlines inside quotes, comma / semicolon / tab / pipe / whitespace-aligned delimiters, and
/// <c>#</c> / <c>//</c> comment lines. No external CSV library — this is the typed-reader foundation the
/// domain analyzers build on.
/// </summary>
public static class DelimitedTableReader
{
    private static readonly char[] CandidateDelimiters = [',', ';', '\t', '|', ' '];
    private const int SniffRecordCount = 64;
    public const int DefaultSampleRowCount = 200;

    /// <summary>Read up to <paramref name="maxRows"/> data rows with the delimiter sniffed from the sample.</summary>
    public static DelimitedTable ReadSample(string filePath, int maxRows = DefaultSampleRowCount)
    {
        // The sniff opens the file separately, so the reader here is still positioned at the
        // start.
        using var stream = OpenText(filePath);
        char delimiter = SniffDelimiter(filePath);
        return ReadSample(stream, filePath, delimiter, maxRows);
    }

    public static DelimitedTable ReadSample(string filePath, char delimiter, int maxRows = DefaultSampleRowCount)
    {
        using var stream = OpenText(filePath);
        return ReadSample(stream, filePath, delimiter, maxRows);
    }

    /// <summary>
    /// Lazily stream every data row (comments skipped). When <paramref name="columnCount"/> is positive each row
    /// is normalized to exactly that width — pass <see cref="DelimitedTable.ColumnCount"/> so streaming rows line
    /// up under the headers even when individual lines carry trailing delimiters.
    /// </summary>
    public static IEnumerable<string[]> ReadRows(string filePath, char delimiter, bool hasHeaderRow,
        int columnCount = -1, CancellationToken token = default)
    {
        using var stream = OpenText(filePath);
        bool skipped = false;
        foreach (var record in ReadRecords(stream, delimiter))
        {
            token.ThrowIfCancellationRequested();
            // Only the first emitted record is treated as the header. Comment and blank records
            // are already dropped by ReadRecords, so they never count as the header.
            if (!skipped)
            {
                skipped = true;
                if (hasHeaderRow) continue;
            }
            yield return columnCount > 0 ? NormalizeWidth(record, columnCount) : record;
        }
    }

    /// <summary>
    /// Guess the delimiter by counting each candidate's score over the first records. The best candidate is the
    /// one with the most <i>consistent</i> per-record field count above 1 (consistent count is the strongest
    /// signal of a real delimiter; dominance is the tiebreak). Whitespace only wins when it is genuinely
    /// column-aligned, so plain prose never "sniffs" as a fixed-width file.
    /// </summary>
    public static char SniffDelimiter(string filePath)
    {
        List<string> rawLines = ReadRawSampleLines(filePath, SniffRecordCount);
        // An empty or all-comment file defaults to a comma.
        if (rawLines.Count == 0) return ',';

        char best = ',';
        double bestScore = double.MinValue;
        foreach (char candidate in CandidateDelimiters)
        {
            var counts = new List<int>();
            foreach (string raw in rawLines)
            {
                using var reader = new StringReader(raw);
                var firstRecord = ReadRecords(reader, candidate).FirstOrDefault();
                if (firstRecord != null) counts.Add(firstRecord.Length);
            }
            if (counts.Count == 0) continue;

            // Most common field count wins; a delimiter that leaves every record at width 1 has no columns.
            int modalCount = counts.GroupBy(c => c).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
                .First().Key;
            if (modalCount < 2) continue;

            double consistency = (double)counts.Count(c => c == modalCount) / counts.Count;
            // Consistency dominates, since 1000 per unit outweighs any plausible column count.
            // Whitespace carries a 500 penalty, so it only wins where the other candidates are
            // inconsistent or leave a single column. Fully consistent 5-column spaces score 505,
            // against 1002 for 2 consistent comma columns.
            double score = consistency * 1000 + modalCount - (candidate == ' ' ? 500 : 0);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }

    private static DelimitedTable ReadSample(TextReader reader, string filePath, char delimiter, int maxRows)
    {
        var records = new List<string[]>();
        bool truncated = false;

        foreach (var record in ReadRecords(reader, delimiter))
        {
            // The check runs before adding, so up to maxRows + 1 records are kept: one possible
            // header plus maxRows data rows. The flag is set only if another record actually
            // follows.
            if (records.Count > maxRows)   // header (1) + maxRows data rows
            {
                truncated = true;
                break;
            }
            records.Add(record);
        }

        if (records.Count == 0)
            return new DelimitedTable(filePath, delimiter, false,
                Array.Empty<string>(), Array.Empty<string[]>(), false);

        bool hasHeaderRow = DetectHeaderRow(records);
        var dataRecords = hasHeaderRow ? records.Skip(1).ToList() : records;

        // Never trim a trailing delimiter column that an actual data row uses
        int columnCount = TrimmedColumnCount(records);
        var headers = BuildHeaders(hasHeaderRow ? records[0] : null, columnCount);
        var rows = dataRecords.Select(r => NormalizeWidth(r, columnCount)).ToList();

        return new DelimitedTable(filePath, delimiter, hasHeaderRow, headers, rows, truncated);
    }

    /// <summary>
    /// Core RFC 4180 state machine: yields one parsed record per line, with quoted fields (and embedded newlines),
    /// doubled-quote escapes, and — for whitespace delimiters — runs of spaces/tabs treated as a single boundary
    /// so columns auto-align. Each emitted record's fields are trimmed; comment records are dropped.
    /// </summary>
    public static IEnumerable<string[]> ReadRecords(TextReader reader, char delimiter)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;
        bool fieldStarted = false;
        bool recordStarted = false;
        bool whitespaceMode = delimiter == ' ';

        int ch;
        // Reading character by character lets quoted fields span line breaks, which a line-based
        // reader would split.
        while ((ch = reader.Read()) >= 0)
        {
            char c = (char)ch;
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote, and a single quote ends
                    // quoting. Text after the closing quote is appended to the same field.
                    if (reader.Peek() == '"')
                    {
                        reader.Read();          // escaped quote
                        field.Append('"');
                    }
                    else
                    {
                        inQuotes = false;       // closing quote
                    }
                }
                else
                {
                    field.Append(c);            // includes delimiters and newlines verbatim
                }
                continue;
            }

            // CR is dropped everywhere outside quotes, so CRLF and LF endings parse alike.
            if (c == '\r')
                continue;

            if (c == '\n')
            {
                // Empty lines produce no record because recordStarted is still false.
                if (recordStarted)
                {
                    var finished = FinishRecord(fields, field, fieldStarted, whitespaceMode);
                    fields = new List<string>();
                    field.Clear();
                    fieldStarted = false;
                    recordStarted = false;
                    inQuotes = false;
                    if (finished != null)
                        yield return finished;
                }
                continue;
            }

            // Outside whitespace mode, leading spaces/tabs before a record are padding unless they are the delimiter
            if (!recordStarted && (c == ' ' || c == '\t') && (!whitespaceMode && c != delimiter))
                continue;

            recordStarted = true;

            // A quote opens quoting only at the start of a field. Mid-field quotes are kept as
            // literal text.
            if (c == '"' && field.Length == 0)
            {
                inQuotes = true;
                fieldStarted = true;
                continue;
            }

            bool isDelimiter = whitespaceMode ? (c == ' ' || c == '\t') : (c == delimiter);
            if (isDelimiter)
            {
                // In whitespace mode a delimiter only ends a field that has content, so runs of
                // blanks and leading blanks never create empty fields.
                if (!whitespaceMode || fieldStarted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    fieldStarted = !whitespaceMode;   // whitespace mode collapses runs of spaces/tabs
                }
            }
            else
            {
                field.Append(c);
                fieldStarted = true;
            }
        }

        if (recordStarted)
        {
            var finished = FinishRecord(fields, field, fieldStarted, whitespaceMode);
            if (finished != null)
                yield return finished;
        }
    }

    private static string[]? FinishRecord(List<string> fields, StringBuilder field, bool fieldStarted, bool whitespaceMode)
    {
        // Outside whitespace mode a trailing delimiter yields a final empty field, so "a,b," has
        // three fields.
        if (fieldStarted || field.Length > 0 || (!whitespaceMode && fields.Count > 0))
            fields.Add(field.ToString());

        if (fields.Count == 0) return null;   // dropped, e.g. a record of only spaces in whitespace mode

        var record = fields.Select(f => f.Trim()).ToArray();
        // The comment check runs on the trimmed first field after parsing, so a quoted "#x" is
        // also dropped.
        return IsCommentRecord(record) ? null : record;
    }

    private static bool IsCommentRecord(string[] record)
    {
        string first = record.Length > 0 ? record[0] : string.Empty;
        return first.StartsWith("#", StringComparison.Ordinal) || first.StartsWith("//", StringComparison.Ordinal);
    }

    /// <summary>Header row = the first record is not numeric, but the dataset below it is mostly numeric.</summary>
    private static bool DetectHeaderRow(IReadOnlyList<string[]> records)
    {
        if (records.Count == 0) return false;
        var first = records[0];
        // Any numeric cell in the first record rules out a header, even if other cells are text.
        if (first.Any(IsPlainNumber)) return false;          // numeric first row → data, no header
        if (records.Count == 1) return first.Any(cell => cell.Length > 0);

        int width = records.Max(r => r.Length);
        for (int col = 0; col < width; col++)
        {
            int numeric = 0, populated = 0;
            for (int row = 1; row < records.Count; row++)
            {
                var record = records[row];
                if (col >= record.Length || record[col].Length == 0) continue;
                populated++;
                if (IsPlainNumber(record[col])) numeric++;
            }
            // One column with at least 60% numeric populated cells is enough to confirm a header.
            // For example, 3 numeric cells out of 5 gives 3 ≥ 3.
            if (populated > 0 && numeric >= populated * 0.6)
                return true;                                  // a column proves the data section is numeric
        }
        // No numeric confirmation anywhere — fall back to "the first record is text", which holds for
        // categorical tables and tiny point dumps that carry a label column.
        return first.Any(cell => cell.Length > 0);
    }

    /// <summary>A bare numeric cell, as opposed to <see cref="TolerantValueParser.TryParseLength"/> which also accepts unit suffixes.</summary>
    private static bool IsPlainNumber(string text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _);

    private static int TrimmedColumnCount(IReadOnlyList<string[]> records)
    {
        int width = 0;
        foreach (var record in records)
            for (int i = record.Length - 1; i >= 0; i--)
                if (record[i].Length > 0) { width = Math.Max(width, i + 1); break; }
        // The width never drops below 1, so an all-empty sample still gets a "Column 1" header.
        return Math.Max(width, 1);
    }

    private static IReadOnlyList<string> BuildHeaders(string[]? headerRecord, int columnCount)
    {
        var headers = new string[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            string raw = headerRecord != null && i < headerRecord.Length ? headerRecord[i] : string.Empty;
            headers[i] = string.IsNullOrWhiteSpace(raw) ? $"Column {i + 1}" : raw;
        }
        return headers;
    }

    private static string[] NormalizeWidth(string[] record, int columnCount)
    {
        // Rows that already have the right width are returned as the same array, not copied.
        if (record.Length == columnCount) return record;
        var normalized = new string[columnCount];
        for (int i = 0; i < columnCount; i++)
            normalized[i] = i < record.Length ? record[i] : string.Empty;
        return normalized;
    }

    /// <summary>Read up to <paramref name="maxLines"/> non-blank, non-comment raw lines for delimiter sniffing.</summary>
    private static List<string> ReadRawSampleLines(string filePath, int maxLines)
    {
        var lines = new List<string>();
        using var stream = OpenText(filePath);
        string? line;
        // These lines skip blanks and comments, but they are raw text, so a quoted newline splits
        // a record here. Sniffing parses only the first record of each line.
        while (lines.Count < maxLines && (line = stream.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            string trimmed = line.TrimStart();
            if (trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal))
                continue;
            lines.Add(line);
        }
        return lines;
    }

    private static StreamReader OpenText(string filePath) =>
        new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
}
