namespace syrarix.UI;

using syrarix.UI.Core;

/// <summary>
/// Content panel that keeps the chrome header outside the tab content frame and supports a mesh-like gradient backdrop.
/// </summary>
public sealed class EditContentPanel : StackPanel
{
	/// <summary>
	/// Gets or sets the chrome header rendered above the content frame.
	/// </summary>
	public Control ChromeHeader { get; set; }
}
