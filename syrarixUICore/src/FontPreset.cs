/*
 * A settable holder for text size, letter spacing and a font style that defaults to
 * SKFontStyle.Normal.
 */
using SkiaSharp;

namespace syrarix.UI.Core;

public class FontPreset
{
    public float Size { get; set; }
    public float LetterSpacing { get; set; }
    public SKFontStyle Style { get; set; } = SKFontStyle.Normal;
}
