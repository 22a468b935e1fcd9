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
    Notification
}
