/*
 * Text markup formats; Markdown is 0, so it is the default.
 */
namespace syrarix.UI.Core;

public enum TextMarkup
{
    Markdown,
    Html
}
