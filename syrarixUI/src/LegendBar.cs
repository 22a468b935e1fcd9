/*
 * Builds a small right-aligned horizontal strip on the header background color. It holds a square
 * wind icon button and a split button whose header is a sun icon and whose content is a
 * fixed-width color block. `size` sets the item height and width, and `panelPadding` sets the
 * strip's outer padding. The strip is returned inside a transparent stack panel.
 */
using syrarix.UI.Core;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace syrarix.UI;

public static class LegendBar
{
    public static Panel Build(int size, int panelPadding)
    {
        // This one value is used as the strip spacing, each item's inner padding, and the split
        // button's content padding and spacing, so changing it resizes all of them together.
        var itemPadding = 4;
        var panel = new StackPanel
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.Header),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Padding(panelPadding),
            CornerRadius = 4,
            Spacing = itemPadding,
        };

        var wind = new Button("syrarix.UI.Core.Icons.Main_Wind.svg", binding: null)
        {
            FixedHeight = size,
            FixedWidth = size,
            Padding = new Padding(itemPadding)
        };
        wind.Clicked.Subscribe(_ => { });

        var splitColor = new SolidColor()
        {
            FixedHeight = size,
            FixedWidth = 200,
            Color = SkiaSharp.SKColors.Magenta,
        };

        // The icon gets the same `size` × `size` box as the wind button, so both items line up in
        // the row.
        Control icon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.sun.svg");
        icon.FixedWidth = size;
        icon.FixedHeight = size;

        var sunSplitButton = new SplitButton(icon)
        {
            HeaderPlacement = HeaderPlacement.Center,
            Orientation = Orientation.Horizontal,
            ItemSize = size,
            ContentPadding = new Padding(0, 0, itemPadding, 0),
            ItemPadding = new Padding(itemPadding),
            ContentSpacing = itemPadding
        };
        // The color block goes into the split button's own content area, not into the strip.
        sunSplitButton.Content.AddChild(splitColor);

        panel.AddChild(wind);
        panel.AddChild(sunSplitButton);

        var container = new StackPanel()
        {
            BackgroundColor = SkiaSharp.SKColors.Transparent
        };
        container.AddChild(panel);

        return container;
    }
}
