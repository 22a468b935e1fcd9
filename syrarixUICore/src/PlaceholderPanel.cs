/*
 * Builds a dockable demo panel filled with one of five palette colors. It holds a vertical stack
 * with a fixed caption label and a hint label whose text comes from BuildHintText. RefreshDockHint
 * rewrites that text on demand.
 */
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Minimal demo panel. Each panel displays a small dump of its own dock state
/// so tree mutations are easy to follow visually.
/// </summary>
public sealed class PlaceholderPanel : DockablePanel
{
	public const float DefaultFreeWidth = 280f;
	public const float DefaultFreeHeight = 160f;
	public const float MinDockThickness = 100f;
	public const float MaxDockThickness = 960f;

	private static readonly SKColor[] Palette =
	{
		new(229, 77, 66),
		new(52, 152, 219),
		new(46, 204, 113),
		new(243, 156, 18),
		new(155, 89, 182)
	};

	private readonly Label _dockHintLabel;

	public SKColor PanelColor { get; }

	/// <summary>
	/// Without a title the name is one-based: colorIndex 0 becomes "Test panel 1".
	/// </summary>
	public PlaceholderPanel(string panelId, int colorIndex, string? title = null) : base(panelId, title ?? $"Test panel {colorIndex + 1}")
	{
		// Negative indices fold through Abs before wrapping, so -7 gives 7 % 5 = 2, the third
		// color.
		PanelColor = Palette[System.Math.Abs(colorIndex) % Palette.Length];
		AllowBodyDrag = true;
		BackgroundColor = PanelColor;
		Padding = new Padding(10f);

		var heightLabel = new Label("HUD overlay host")
		{
			Font = LabelFont.Default,
			IsEditable = false,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Top,
			OverrideTextColor = new SKColor(255, 255, 255, 220)
		};
		_dockHintLabel = new Label(BuildHintText())
		{
			Font = LabelFont.Default,
			IsEditable = false,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Top,
			OverrideTextColor = new SKColor(255, 255, 255, 200)
		};

		var stack = new StackPanel
		{
			Orientation = Orientation.Vertical,
			Spacing = 6f,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			BackgroundColor = SKColors.Transparent
		};
		stack.AddChild(heightLabel);
		stack.AddChild(_dockHintLabel);

		SetContent(stack);
	}

	/// <summary>
	/// Only the hint label is kept in a field, because its text is recomputed here each call while
	/// the caption never changes.
	/// </summary>
	public override void RefreshDockHint() => _dockHintLabel.Text = BuildHintText();
}
