using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>
/// Dialog body shown while the first license response on a configuration tab is
/// still outstanding.
/// </summary>
public static class LicensePendingOverlay
{
    /// <summary>
    /// Header-only dialog with no buttons; it offers no action until the response arrives.
    /// </summary>
    public static Control Build()
    {
        Control panel = DialogHelpers.CreateBaseDialogPanel();
        panel.AddChild(DialogHelpers.CreateHeader(
            "Checking license",
            "We're confirming your access. This tab will unlock automatically as soon as the license response arrives."));
        return panel;
    }
}
