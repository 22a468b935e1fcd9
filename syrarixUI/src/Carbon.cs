/*
 * Builds the carbon panel: an uppercased localized header above a Draggable stack of six coloured
 * rectangles, each 100 high. The magenta rectangle sits inside an Expander, so the stack starts
 * out as red, blue, yellow, expander, green, orange. Each Build call returns a new, independent
 * control tree.
 */
using syrarix.UI.Core;

using SkiaSharp;

namespace syrarix.UI;

public static class Carbon
{
    public static Core.Control Build()
    {
        var container = new StackPanel
        {
            DocumentationModuleSlug = "carbon",
            Orientation = Orientation.Vertical,
            Spacing = 2
        };

        container.AddHeader(Data.Strings.Carbon_Label.ToUpperInvariant());

        var rect1 = new SolidColor { FixedHeight = 100, Color = SKColors.Red };
        var rect2 = new SolidColor { FixedHeight = 100, Color = SKColors.Blue };
        var rect3 = new SolidColor { FixedHeight = 100, Color = SKColors.Yellow };
        var rect4 = new SolidColor { FixedHeight = 100, Color = SKColors.Green };
        var rect5 = new SolidColor { FixedHeight = 100, Color = SKColors.Orange };
        // This rectangle is pinned to the top and is only placed inside the expander, not directly
        // in the stack.
        var rect6 = new SolidColor { FixedHeight = 100, Color = SKColors.Magenta, VerticalAlignment = VerticalAlignment.Top };
        var draggableStack = new Draggable().WithDocumentationId("carbon.preview.stack");
        draggableStack.Spacing = 2;
        // The order items are added to Items is the order they first appear in the stack.
        draggableStack.Items.Add(rect1);
        draggableStack.Items.Add(rect2);
        draggableStack.Items.Add(rect3);
        // The expander is stretched to full width and uses a literal title rather than a localized
        // string.
        var expander = new Expander("Expander 1").WithDocumentationId("carbon.preview.expander");
        expander.HorizontalAlignment = HorizontalAlignment.Stretch;
        expander.AddChild(rect6);
        draggableStack.Items.Add(expander);
        draggableStack.Items.Add(rect4);
        draggableStack.Items.Add(rect5);

        container.AddChild(draggableStack);

        return container;
    }
}
