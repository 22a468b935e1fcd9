using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>
/// Placeholder surface shown for tabs whose content is not available yet.
/// It shows the tab name as a header followed by a centred "Coming Soon"
/// heading.
/// </summary>
public static class ComingSoonSurface
{
    public static Control Build(string tabName)
    {
        var outer = new StackPanel
        {
            Orientation         = Orientation.Vertical,
            Spacing             = 8f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // ToUpperInvariant keeps the header the same under every culture; a null tabName throws
        // here before any panel is returned.
        outer.AddHeader(tabName.ToUpperInvariant());
        // Label centring plus Center text alignment keep the heading centred even when it wraps.
        outer.AddChild(new Label("Coming Soon")
        {
            Font                = LabelFont.Heading,
            HorizontalAlignment = HorizontalAlignment.Center,
            Alignment           = TextAlignment.Center,
        });
        return outer;
    }
}
