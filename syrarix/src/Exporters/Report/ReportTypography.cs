using System.Collections.Generic;
using SkiaSharp;

namespace syrarix.Exporters.Report;

/// <summary>Native report body type. Body text uses Lato Light. Editor input uses a **strong** marker, rendered in the emphasis font.</summary>
internal static class ReportTypography
{
    public const string BodyFont = "Lato Light";
    public const string HeadingFont = "Lato";
    public const string StatisticsFont = "Lato Light";
    public const string EmphasisFont = "Lato Medium";
    public const double LeadingFactor = 1.7600000000000002;

    /// <summary>
    /// Wraps text into lines no wider than <paramref name="width"/>; a width that is not positive keeps each paragraph on one line.
    /// An open **…** span is closed at a break and reopened on the following line.
    /// </summary>
    public static List<string> Lines(string? text, double height, string fontName, double width)
    {
        using var measurer = new Measurer(height);
        List<string> lines = new();
        foreach (var paragraph in (text ?? string.Empty).Replace("\r", "").Split('\n'))
        {
            // A blank paragraph stays a blank line, so explicit empty lines survive wrapping.
            if (width <= 0.0 || paragraph.Length == 0) { lines.Add(paragraph); continue; }
            string remainder = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = remainder.Length == 0 ? word : remainder + " " + word;
                // The first word of a line is always accepted, even if it is wider than the limit,
                // so a single long word never loops.
                if (remainder.Length == 0 || measurer.Width(candidate, fontName) <= width) { remainder = candidate; continue; }
                // Keep an open **…** span balanced: close it at the break and reopen it on the next line.
                bool open = (remainder.Split("**").Length - 1) % 2 != 0;
                lines.Add(remainder + (open ? "**" : ""));
                remainder = (open ? "**" : "") + word;
            }
            lines.Add(remainder);
        }
        return lines;
    }

    internal static IEnumerable<(string Text, string FontName, string? Url)> Runs(string? text, string fontName)
    {
        // Splitting on "**" makes every odd-indexed span emphasised. An unbalanced marker
        // emphasises everything after it.
        string[] spans = (text ?? "").Split("**");
        for (int index = 0; index < spans.Length; index++)
            foreach ((string linkText, string? url) in ReportLinks.Runs(spans[index]))
                yield return (linkText, index % 2 == 1 ? EmphasisFont : fontName, url);
    }

    internal sealed class Measurer : IDisposable
    {
        private readonly double capHeight;
        private readonly Dictionary<string, SKFont> fonts;
        public Measurer(double height)
        {
            capHeight = height;
            fonts = new Dictionary<string, SKFont>();
        }
        internal double Width(string text, string fontName)
        {
            double width = 0.0;
            foreach (var run in ReportTypography.Runs(text, fontName))
            {
                if (!fonts.TryGetValue(run.FontName, out SKFont? font))
                {
                    // Size is scaled so the cap height equals the requested height. At size 100
                    // with a cap height of 70, height 3 gives size 100 × 3 / 70 ≈ 4.29.
                    font = new SKFont(FontResources.Typeface(run.FontName), 12f, 1f, 0f) { Size = 100f };
                    font.Size = (float)(100.0 * capHeight / Math.Abs(font.Metrics.CapHeight));
                    fonts.Add(run.FontName, font);
                }
                width += font.MeasureText(run.Text);
            }
            return width;
        }
        public void Dispose()
        {
            foreach (SKFont font in fonts.Values) font.Dispose();
        }
    }
}
