using System;
using System.Collections.Generic;

namespace syrarix.UI.Core;

/// <summary>
/// Greedy word wrap, with a rule: CJK ideographs, kana and hangul are break-anywhere.
/// A run containing any break-anywhere codepoint breaks at every such codepoint
/// instead of treating the whole thing as one unbreakable token.
/// </summary>
internal static class LineBreaking
{
    public static bool AllowsBreakAnywhere(int codepoint)
    {
        // Every range below starts at 0x1100 or higher, so Latin and most other text exits here.
        if (codepoint < 0x1100)
        {
            return false;
        }

        return (codepoint >= 0x1100 && codepoint <= 0x11FF)       // Hangul Jamo
            || (codepoint >= 0x2E80 && codepoint <= 0xA4CF)       // CJK radicals .. Yi (incl. kana)
            || (codepoint >= 0xAC00 && codepoint <= 0xD7A3)       // Hangul syllables
            || (codepoint >= 0xF900 && codepoint <= 0xFAFF)       // CJK compatibility ideographs
            || (codepoint >= 0xFE30 && codepoint <= 0xFE4F)       // CJK compatibility forms
            || (codepoint >= 0xFF00 && codepoint <= 0xFFEF)       // Fullwidth forms
            || (codepoint >= 0x20000 && codepoint <= 0x3FFFF);    // CJK extensions B-H
    }

    public static bool ContainsBreakAnywhere(ReadOnlySpan<char> text)
    {
        var index = 0;
        while (index < text.Length)
        {
            if (AllowsBreakAnywhere(NextCodepoint(text, ref index)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Breakable segments of a run, as (start, length) ranges into the original string.
    /// </summary>
    public static IEnumerable<(int Start, int Length)> GetWrapSegments(string text, int start, int length)
    {
        var end = start + length;
        var segmentStart = start;
        var i = start;
        while (i < end)
        {
            var codepointStart = i;
            var current = text[i];
            int codepoint;
            // A surrogate pair is only joined when both halves lie inside the range, so a pair
            // split by end is not read past it.
            if (char.IsHighSurrogate(current) && i + 1 < end && char.IsLowSurrogate(text[i + 1]))
            {
                codepoint = char.ConvertToUtf32(current, text[i + 1]);
                i += 2;
            }
            else
            {
                codepoint = current;
                i += 1;
            }

            if (AllowsBreakAnywhere(codepoint))
            {
                if (codepointStart > segmentStart)
                {
                    yield return (segmentStart, codepointStart - segmentStart);
                }

                yield return (codepointStart, i - codepointStart);
                segmentStart = i;
            }
        }

        if (segmentStart < end)
        {
            yield return (segmentStart, end - segmentStart);
        }
    }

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
}
