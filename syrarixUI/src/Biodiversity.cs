/*
 * Builds the biodiversity panel: a vertical stack with an uppercased localized header, five
 * translucent grey 50-high bars stretched to full width, and then a left-aligned HUD box. The HUD
 * stacks three controls top to bottom: a pen-tool button, a split button whose face and first two
 * items are sun icons and whose third item is a wind button, and a sun-preview button.
 * Documentation ids link the module and its HUD controls to their help entries. Each call to Build
 * creates a fresh control tree, and no state is shared between calls.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using syrarix.Core;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI;

public static class Biodiversity
{
    public static syrarix.UI.Core.Control Build()
    {
        var container = new StackPanel
        {
            DocumentationModuleSlug = "biodiversity",
            Orientation = Orientation.Vertical,
            Spacing = 2
        };

        // Uppercasing with the invariant culture keeps the header text the same whatever the
        // user's locale.
        container.AddHeader(Data.Strings.Biodiversity_Label.ToUpperInvariant());

        // Five placeholder bars; an alpha of 50 out of 255 leaves the grey mostly transparent.
        int colorNumber = 5;
        for (int i = 0; i < colorNumber; ++i)
        {
            var color = new SolidColor
            {
                FixedHeight = 50,
                Color = new SKColor(180, 180, 180, 50),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            container.AddChild(color);
        }

        // The same SVG is loaded three times to give three separate Icon objects: one for the
        // split button's face and two for its items.
        var iconSun = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Main_Sun.svg");
        var sunIcon1 = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Main_Sun.svg");
        var sunIcon2 = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Main_Sun.svg");
        // The background colour is read from StyleManager once, when the panel is built.
        var hudContainer = new StackPanel
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.Background),
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Padding(4),
            CornerRadius = 4,
            Spacing = 4
        };

        var setSunMode = new SplitButton(iconSun)
        {
            ItemSize = 32,
            ContentPadding = new Padding(0, 4, 0, 0),
            ContentSpacing = 4
        }.WithDocumentationId("biodiversity.hud.tool-modes");

        var windButton = new Button(Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Main_Wind.svg"));
        windButton.Clicked.Subscribe(_ => 
        {
        });
        setSunMode.AddItem(sunIcon1);
        setSunMode.AddItem(sunIcon2);
        setSunMode.AddItem(windButton);

        // The tooltip is anchored to the left, shows with no delay, and is shifted 10 units
        // further left.
        var penToolButton = new Button(Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Main_CutFill.svg"))
        {
            FixedHeight = 32,
            FixedWidth = 32,
            Padding = new Padding(4),
            TooltipAnchor = Anchor.Left,
            TooltipDelay = 0,
            TooltipOffset = new System.Drawing.SizeF(-10, 0)
        }.WithDocumentationId("biodiversity.hud.primary-action");

        var sunButton = new Button(Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Main_Sun.svg"))
        {
            FixedHeight = 32,
            FixedWidth = 32,
            Padding = new Padding(4),
        }.WithDocumentationId("biodiversity.hud.sun-preview");

        // The order of these calls sets the HUD's top-to-bottom order.
        hudContainer.AddChild(penToolButton);
        hudContainer.AddChild(setSunMode);
        hudContainer.AddChild(sunButton);

        container.AddChild(hudContainer);

        return container;
    }
}
