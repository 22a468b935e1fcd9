namespace syrarix.UI.Core;

/// <summary>
/// The main screen's tab panel: a header row holding the tab menu above a frame that shows one
/// tab's content, on a backdrop whose gradients the selected tab sets.
/// </summary>
public sealed class MainTabPanel : StackPanel
{
    public MainTabPanel()
    {
        Orientation = Orientation.Vertical;
        Spacing = 10;
        Padding = new Padding(10);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        BackgroundColor = StyleManager.GetColor(ColorKey.EnvironmentBackground);
        IsScrollable = true;
        EnableGradientDistortion = true;
        DistortionAmount = 0.9f;
        DistortionScale = 0.82f;

        // The menu buttons stretch to equal shares of the row; the spacing and the row's side
        // padding keep 3 units on each side of every button.
        Header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Padding = new Padding(3, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        ContentFrame = new TabContentFrame
        {
            Padding = new Padding(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        AddChild(Header);
        AddChild(ContentFrame);
    }

    /// <summary>The row that holds the tab menu.</summary>
    public StackPanel Header { get; }

    /// <summary>Shows the selected tab's content and slides between tabs.</summary>
    public TabContentFrame ContentFrame { get; }

    /// <summary>The panel whose gradients follow the selected tab: the tab panel itself.</summary>
    public StackPanel BackgroundHost => this;
}
