namespace syrarix.UI;

/// <summary>
/// Identifies which overlay layer a control belongs to.
/// </summary>
public enum HudOverlayLayer
{
    /// <summary>
    /// Members follow declaration order, so Content has the lowest underlying value and
    /// Notification the highest.
    /// </summary>
    Content,
    Chrome,
    Notification,

    /// <summary>
    /// The host's names for the layers: the tutorial overlay sits with the content, the HUD
    /// widgets and the free windows with the chrome, which is hit-tested first.
    /// </summary>
    MainOverlay = Content,
    Highlight = Chrome,
    DragLayer = Chrome
}
