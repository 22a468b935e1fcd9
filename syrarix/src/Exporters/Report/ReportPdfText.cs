/*
 * Rewrites PDF page content that draws text as one eight-operator block per string (sc, BT, Tm,
 * Tr, Tc, Tf, TJ, ET). OrderParagraphs matches such blocks to known paragraph runs by the
 * translation of their text matrix and merges each paragraph's blocks into a single BT/ET object
 * in run order. Consolidate joins consecutive single-string blocks that share color, font, size
 * and matrix orientation and sit on one baseline into one TJ array with kerning offsets. Both
 * methods rebuild each page into a new CSequence, replace the content only when something changed,
 * and return how many blocks were folded away.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace syrarix.Exporters.Report;

internal static class ReportPdfText
{
    /// <summary>
    /// Only pages keyed in paragraphs are read; each maximal stretch of adjacent matching blocks
    /// becomes one BT/ET object per paragraph, and the result counts blocks merged into another.
    /// </summary>
    internal static int OrderParagraphs(PdfDocument pdf, IReadOnlyDictionary<int, IReadOnlyList<ParagraphRun>> paragraphs)
    {
        int extra = 0;
        foreach ((int pageIndex, var runsInPage) in paragraphs)
        {
            if (runsInPage.Count == 0 || pageIndex >= pdf.PageCount) continue;

            var page = pdf.Pages[pageIndex];
            var ops = ContentReader.ReadContent(page);
            var rewritten = new CSequence();
            // A run matched by proximity is removed, so it can match at most one block per page.
            var remaining = runsInPage.ToList();
            bool changed = false;

            for (int i = 0; i < ops.Count;)
            {
                var probes = new List<(int Index, ParagraphRun Run)>();
                int j = i;
                // Blocks are probed eight operators apart; probing stops at the first position
                // that is not a block or whose origin fits no run.
                for (;; j += 8)
                {
                    var origin = ReadTextOrigin(ops, j);
                    if (origin is null) break;

                    var run = remaining
                        .OrderBy(r => DistanceSquared(r, origin.Value.Item1, origin.Value.Item2))
                        .FirstOrDefault();
                    // The threshold 0.09 is a squared distance, so the origin must lie within 0.3
                    // units of the nearest unused run.
                    if (run is null || DistanceSquared(run, origin.Value.Item1, origin.Value.Item2) > 0.09)
                    {
                        // Same paragraph tokens may be split around inline bold/italic spans.
                        run = probes.Count > 0 ? probes[^1].Run : null;
                        if (run is null || !ContainsInlineOrigin(run, origin.Value.Item1, origin.Value.Item2)) break;
                    }
                    else remaining.Remove(run);
                    probes.Add((j, run));
                }

                if (probes.Count < 2)
                {
                    // With no probe j equals i, so one operator is copied; with one probe j is i +
                    // 8 and that whole block is copied unchanged.
                    int end = Math.Max(i + 1, j);
                    while (i < end) rewritten.Add(ops[i++]);
                    continue;
                }

                // Paragraphs are emitted by smallest Y, then smallest X, over their runs; within a
                // paragraph, blocks follow Run.Order rather than stream order.
                foreach (var paragraph in probes.GroupBy(r => r.Run.Paragraph)
                    .OrderBy(g => g.Min(r => r.Run.Y)).ThenBy(g => g.Min(r => r.Run.X)))
                {
                    var ordered = paragraph.OrderBy(p => p.Run.Order).ToArray();
                    int first = ordered[0].Index;
                    // The first block contributes its sc and BT; every block then adds its Tm, Tr,
                    // Tc, Tf and TJ, later blocks also their own sc, and the first block's ET
                    // closes the object.
                    rewritten.Add(ops[first]);
                    rewritten.Add(ops[first + 1]);
                    foreach (var probe in ordered)
                    {
                        if (probe.Index != first) rewritten.Add(ops[probe.Index]);
                        for (int offset = 2; offset < 7; offset++) rewritten.Add(ops[probe.Index + offset]);
                    }
                    rewritten.Add(ops[first + 7]);
                    extra += ordered.Length - 1;
                }

                // After the merged objects, the last block's color, render mode, character spacing
                // and font are set again, so following content sees the state that last block
                // left.
                int last = probes[^1].Index;
                rewritten.Add(ops[last]);
                rewritten.Add(ops[last + 3]);
                rewritten.Add(ops[last + 4]);
                rewritten.Add(ops[last + 5]);
                changed = true;
                i = last + 8;
            }

            if (changed) page.Contents.ReplaceContent(rewritten);
        }
        return extra;
    }

    private static double DistanceSquared(ParagraphRun run, double x, double y) =>
        (run.X - x) * (run.X - x) + (run.Y - y) * (run.Y - y);

    /// <summary>
    /// Projects the offset onto the run's direction: for a run at (100, 700) heading (1, 0) with
    /// width 50, an origin at (120, 700.1) gives along 20 and across -0.1, so it counts as inside.
    /// </summary>
    private static bool ContainsInlineOrigin(ParagraphRun run, double x, double y)
    {
        // Runs with zero width never accept inline origins.
        if (run.Width <= 0) return false;

        double dx = x - run.X, dy = y - run.Y;
        double along = dx * run.DirectionX + dy * run.DirectionY;
        double across = dx * run.DirectionY - dy * run.DirectionX;
        return along > 0 && along < run.Width && Math.Abs(across) < 0.3;
    }

    /// <summary>
    /// Returns the e and f translation of the block's Tm, or null if the block shape, matrix or
    /// fill render mode does not fit.
    /// </summary>
    private static (double, double)? ReadTextOrigin(CSequence ops, int i)
    {
        var names = new[] { "sc", "BT", "Tm", "Tr", "Tc", "Tf", "TJ", "ET" };
        if (i + names.Length > ops.Count) return null;
        for (int offset = 0; offset < names.Length; offset++)
            if (ops[i + offset] is not COperator op || op.Name != names[offset]) return null;

        var m = ((COperator)ops[i + 2]).Operands;
        if (m.Count != 6 || m.Any(v => !double.IsFinite(Number(v)))) return null;
        var render = ((COperator)ops[i + 3]).Operands;
        if (render.Count != 1 || Number(render[0]) != 0) return null;
        return (Number(m[4]), Number(m[5]));
    }

    /// <summary>
    /// Every page is scanned; a run of compatible glyph blocks keeps only the first block's
    /// operators, with its TJ replaced by the joined array.
    /// </summary>
    internal static int Consolidate(PdfDocument pdf)
    {
        int extra = 0;
        foreach (var page in pdf.Pages)
        {
            var ops = ContentReader.ReadContent(page);
            var rewritten = new CSequence();
            bool changed = false;

            for (int i = 0; i < ops.Count;)
            {
                var first = ReadGlyph(ops, i, page);
                if (first is null) { rewritten.Add(ops[i++]); continue; }

                var group = new List<Glyph> { first };
                int end = first.End;
                // Compatibility is checked against the previous glyph, so a group can chain along
                // a line.
                while (ReadGlyph(ops, end, page) is { } next && Compatible(group[^1], next))
                {
                    group.Add(next);
                    end = next.End;
                }

                // Keep single strings and pre-existing arrays untouched.
                if (group.Count == 1) { while (i < end) rewritten.Add(ops[i++]); continue; }

                var array = new CArray();
                for (int g = 0; g < group.Count; g++)
                {
                    if (g > 0)
                    {
                        var prev = group[g - 1];
                        double glyphAdvance = Advance(prev, group[g]);
                        // A TJ number shifts the pen by minus value/1000 of the font size after
                        // the previous glyph's own width; with width 500, size 10 and an advance
                        // of 6, this gives 500 - 600 = -100, moving one extra unit right.
                        array.Add(new CReal { Value = prev.Width - glyphAdvance * 1000 / first.Size });
                    }
                    array.Add(group[g].Text);
                }

                // The clone keeps the original TJ operator while its operands become the single
                // joined array.
                var op = (COperator)ops[first.TextIndex].Clone();
                op.Operands.Clear();
                op.Operands.Add(array);

                // Only the first block is written; later blocks of the group are dropped because
                // their strings now live in the array.
                for (int j = i; j < first.End; j++)
                    rewritten.Add(j == first.TextIndex ? op : ops[j]);

                extra += group.Count - 1;
                changed = true;
                i = end;
            }

            if (changed) page.Contents.ReplaceContent(rewritten);
        }

        return extra;
    }

    private static bool Compatible(Glyph a, Glyph b)
    {
        // Glyphs must match color, font, size and the linear part of the matrix, and the matrix
        // must not collapse the x axis, since Advance divides by its squared length.
        if (a.Color != b.Color || a.Font != b.Font || a.Size != b.Size ||
            a.A != b.A || a.B != b.B || a.C != b.C || a.D != b.D ||
            a.A * a.A + a.B * a.B < 1e-12) return false;

        // A cross product near zero means b's origin lies on a's baseline direction.
        double across = (b.X - a.X) * a.B - (b.Y - a.Y) * a.A;
        double along = Advance(a, b);
        // Gaps are allowed from zero up to one and a half times the font size.
        return Math.Abs(across) < 1e-6 && along >= 0 && along <= a.Size * 1.5;
    }

    /// <summary>
    /// Projects the origin difference onto the matrix x axis and divides by its squared length,
    /// giving the distance in text-space units.
    /// </summary>
    private static double Advance(Glyph a, Glyph b) =>
        ((b.X - a.X) * a.A + (b.Y - a.Y) * a.B) / (a.A * a.A + a.B * a.B);

    /// <summary>
    /// Accepts only RGB fill, render mode 0, zero character spacing, a positive font size and a TJ
    /// holding exactly one string, and returns null otherwise.
    /// </summary>
    private static Glyph? ReadGlyph(CSequence ops, int i, PdfPage page)
    {
        var names = new[] { "sc", "BT", "Tm", "Tr", "Tc", "Tf", "TJ", "ET" };
        if (i + names.Length > ops.Count) return null;
        for (int offset = 0; offset < names.Length; offset++)
            if (ops[i + offset] is not COperator op || op.Name != names[offset]) return null;

        var color = ((COperator)ops[i]).Operands;
        var matrix = ((COperator)ops[i + 2]).Operands;
        var render = ((COperator)ops[i + 3]).Operands;
        var character = ((COperator)ops[i + 4]).Operands;
        var font = ((COperator)ops[i + 5]).Operands;
        var text = ((COperator)ops[i + 6]).Operands;

        if (color.Count != 3 || matrix.Count != 6 || render.Count != 1 || character.Count != 1 ||
            Number(render[0]) != 0 || Number(character[0]) != 0 || font.Count != 2 ||
            font[0] is not CName fontName || Number(font[1]) <= 0 || text.Count != 1 ||
            text[0] is not CArray array || array.Count != 1 || array[0] is not CString glyph) return null;
        if (color.Concat(matrix).Any(v => !double.IsFinite(Number(v))) || !double.IsFinite(Number(font[1]))) return null;

        // A width is required; otherwise matrix translation is not enough to assume contiguity.
        double? width = GlyphWidth(page, fontName.Name, glyph.Value);
        if (width is null) return null;

        // The "R" invariant format gives a stable text key, so equal colors compare equal in
        // Compatible.
        string colorKey = string.Join(",", color.Select(v => Number(v).ToString("R", CultureInfo.InvariantCulture)));
        return new Glyph(i + names.Length, i + 6, glyph, colorKey, fontName.Name, Number(font[1]),
            Number(matrix[0]), Number(matrix[1]), Number(matrix[2]), Number(matrix[3]),
            Number(matrix[4]), Number(matrix[5]), width.Value);
    }

    /// <summary>
    /// Non-numeric operands become NaN, which the IsFinite checks reject.
    /// </summary>
    private static double Number(CObject value) => value switch
    {
        CInteger i => i.Value,
        CReal r => r.Value,
        _ => double.NaN
    };

    /// <summary>
    /// Reads the glyph width in thousandths of the font size from the page's font resources, or
    /// null when it cannot be determined.
    /// </summary>
    private static double? GlyphWidth(PdfPage page, string name, string bytes)
    {
        var font = ((PdfDictionary)page.Resources).Elements.GetDictionary("/Font")?.Elements.GetDictionary(name);
        if (font is null) return null;

        if (font.Elements.GetName("/Subtype") == "/Type0")
        {
            if (font.Elements.GetName("/Encoding") != "/Identity-H" || bytes.Length != 2 || bytes.Any(c => c > 255)) return null;
            // The string holds raw bytes, so two bytes form a big-endian code.
            int code = bytes[0] * 256 + bytes[1];
            var descendant = font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0);
            if (descendant is null) return null;
            var widths = descendant.Elements.GetArray("/W");
            if (widths is not null)
            {
                // /W mixes two forms: for [10 [500 600] 20 30 700], code 11 yields 600 and code 25
                // yields 700.
                for (int i = 0; i < widths.Elements.Count;)
                {
                    int first = widths.Elements.GetInteger(i++);
                    if (widths.Elements[i] is PdfArray individual)
                    {
                        i++;
                        if (code >= first && code < first + individual.Elements.Count)
                            return individual.Elements.GetReal(code - first);
                    }
                    else
                    {
                        int last = widths.Elements.GetInteger(i++);
                        double width = widths.Elements.GetReal(i++);
                        if (code >= first && code <= last) return width;
                    }
                }
            }
            // Codes not covered by /W fall back to /DW, or 1000 when that is absent.
            return descendant.Elements.ContainsKey("/DW") ? descendant.Elements.GetReal("/DW") : 1000;
        }

        if (bytes.Length != 1) return null;
        var simple = font.Elements.GetArray("/Widths");
        // With /FirstChar 32, byte 65 reads /Widths index 33.
        int index = bytes[0] - font.Elements.GetInteger("/FirstChar");
        return simple is not null && index >= 0 && index < simple.Elements.Count ? simple.Elements.GetReal(index) : null;
    }

    /// <summary>
    /// Width and direction define the span used for inline matching; the default width of zero
    /// turns it off.
    /// </summary>
    internal sealed record ParagraphRun(string Paragraph, int Order, double X, double Y, string Text,
        double Width = 0, double DirectionX = 1, double DirectionY = 0);

    /// <summary>
    /// End is the index after the block's ET and TextIndex points at its TJ; A to D are the
    /// matrix's linear part and X, Y its translation.
    /// </summary>
    private sealed record Glyph(int End, int TextIndex, CString Text, string Color, string Font, double Size,
        double A, double B, double C, double D, double X, double Y, double Width);
}
