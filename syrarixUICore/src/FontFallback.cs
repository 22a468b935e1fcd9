/*
 * Splits text into runs of consecutive codepoints that resolve to the same SKFont, and measures or
 * draws each run with that font. A codepoint uses the base font when its typeface has the glyph.
 * Otherwise SKFontManager.Default.MatchCharacter chooses a typeface, deduplicated by family name,
 * and a fallback SKFont is built once per typeface handle and size. The caches are static
 * concurrent dictionaries that nothing here clears. MeasureText and DrawText use the same
 * splitting loop, so their run boundaries match.
 */
using System;
using System.Collections.Concurrent;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Measures and draws text whose codepoints the base typeface lacks (e.g. CJK, emoji)
/// by splitting it into runs and mixing in a matched fallback typeface.
/// </summary>
internal static class FontFallback
{
    /// <summary>
    /// Null results are cached too, so a codepoint with no system match is looked up only once.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SKTypeface> _fallbackByCodepoint = new();
    /// <summary>
    /// Maps a family name to the first typeface matched for it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SKTypeface> _fallbackByFamily = new();

    // Fallback SKFonts keyed by (typeface, size), so each run reuses a cached font.
    private static readonly ConcurrentDictionary<(IntPtr handle, float size), SKFont> _fallbackFontCache = new();

    /// <summary>
    /// Returns true at the first codepoint the base typeface lacks, and false for a null font or
    /// empty text. It does not check whether a fallback exists.
    /// </summary>
    public static bool RequiresFallback(SKFont? baseFont, ReadOnlySpan<char> text)
    {
        var typeface = baseFont?.Typeface;
        if (typeface is null || text.IsEmpty)
        {
            return false;
        }

        var index = 0;
        while (index < text.Length)
        {
            var codepoint = NextCodepoint(text, ref index);
            if (!typeface.ContainsGlyph(codepoint))
            {
                return true;
            }
        }

        return false;
    }

    public static float MeasureText(SKFont baseFont, ReadOnlySpan<char> text)
    {
        if (text.IsEmpty)
        {
            return 0;
        }

        var typeface = baseFont.Typeface;
        float width = 0;
        var runStart = 0;
        SKFont? runFont = null;
        var active = false;
        var index = 0;

        // For example, with "aあb" and a base typeface lacking あ, the loop closes a run at あ and at
        // b, so MeasureText is called three times.
        while (index < text.Length)
        {
            var start = index;
            var codepoint = NextCodepoint(text, ref index);
            var font = FontForCodepoint(baseFont, typeface, codepoint);

            // The first codepoint opens a run, and continue skips the comparison below for it.
            if (!active)
            {
                runFont = font;
                runStart = start;
                active = true;
                continue;
            }

            // Reference comparison works because a fallback font is the same cached instance for a
            // given typeface and size, and the base font is returned as is.
            if (!ReferenceEquals(font, runFont))
            {
                width += runFont!.MeasureText(text[runStart..start]);
                runFont = font;
                runStart = start;
            }
        }

        // After non-empty text this is always true; it flushes the trailing run.
        if (active)
        {
            width += runFont!.MeasureText(text[runStart..]);
        }

        return width;
    }

    public static void DrawText(SKCanvas canvas, ReadOnlySpan<char> text, float x, float y, SKFont baseFont, SKPaint paint)
    {
        if (text.IsEmpty)
        {
            return;
        }

        var typeface = baseFont.Typeface;
        var cursor = x;
        var runStart = 0;
        SKFont? runFont = null;
        var active = false;
        var index = 0;

        while (index < text.Length)
        {
            var start = index;
            var codepoint = NextCodepoint(text, ref index);
            var font = FontForCodepoint(baseFont, typeface, codepoint);

            if (!active)
            {
                runFont = font;
                runStart = start;
                active = true;
                continue;
            }

            if (!ReferenceEquals(font, runFont))
            {
                // DrawRun returns the cursor advanced by the run's measured width, so the next run
                // starts where this one ends.
                cursor = DrawRun(canvas, text[runStart..start], cursor, y, runFont!, paint);
                runFont = font;
                runStart = start;
            }
        }

        if (active)
        {
            DrawRun(canvas, text[runStart..], cursor, y, runFont!, paint);
        }
    }

    private static float DrawRun(SKCanvas canvas, ReadOnlySpan<char> run, float x, float y, SKFont font, SKPaint paint)
    {
        canvas.DrawText(new string(run), x, y, font, paint);
        return x + font.MeasureText(run);
    }

    /// <summary>
    /// A valid surrogate pair becomes one codepoint and the index advances by 2; for example, D83D
    /// DE00 gives 0x1F600. A lone surrogate is returned as is and the index advances by 1.
    /// </summary>
    private static int NextCodepoint(ReadOnlySpan<char> text, ref int index)
    {
        var current = text[index];
        if (char.IsHighSurrogate(current) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
        {
            var codepoint = char.ConvertToUtf32(current, text[index + 1]);
            index += 2;
            return codepoint;
        }

        index += 1;
        return current;
    }

    private static SKFont FontForCodepoint(SKFont baseFont, SKTypeface baseTypeface, int codepoint)
    {
        // The base typeface is checked first, so fallback lookup happens only for missing glyphs.
        if (baseTypeface.ContainsGlyph(codepoint))
        {
            return baseFont;
        }

        var fallback = ResolveFallbackTypeface(codepoint);
        if (fallback is not null)
        {
            return GetFallbackFont(baseFont, fallback);
        }

        // With no system match the codepoint stays with the base font and joins the base-font run.
        return baseFont;
    }

    /// <summary>
    /// Copies the base font's drawing config (subpixel/hinting/edging/metric tweaks) onto a
    /// fallback typeface with the same size, cached by (typeface, size).
    /// </summary>
    private static SKFont GetFallbackFont(SKFont baseFont, SKTypeface typeface)
    {
        // The key holds only the typeface handle and size. Hinting, edging and the other settings
        // come from whichever base font first created the entry and are reused afterwards.
        return _fallbackFontCache.GetOrAdd(
            (typeface.Handle, baseFont.Size),
            _ => new SKFont(typeface, baseFont.Size)
            {
                Subpixel = baseFont.Subpixel,
                Hinting = baseFont.Hinting,
                Edging = baseFont.Edging,
                ScaleX = baseFont.ScaleX,
                SkewX = baseFont.SkewX,
                Embolden = baseFont.Embolden,
            });
    }

    private static SKTypeface? ResolveFallbackTypeface(int codepoint)
    {
        // The dictionary's factory can run more than once under concurrency. The family step below
        // keeps one typeface per family and disposes any extra match.
        return _fallbackByCodepoint.GetOrAdd(codepoint, static cp =>
        {
            var matched = SKFontManager.Default.MatchCharacter(cp);
            if (matched is null)
            {
                return null;
            }

            // Multiple codepoints often map to one family; hand back a single shared
            // handle per family and dispose the duplicate match.
            var shared = _fallbackByFamily.GetOrAdd(matched.FamilyName, matched);
            // A typeface for the same family was already stored, so this duplicate is released and
            // the shared one is returned.
            if (!ReferenceEquals(shared, matched))
            {
                matched.Dispose();
            }

            return shared;
        });
    }
}
