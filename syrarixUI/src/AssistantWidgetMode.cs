/*
 * Lists the two display states, collapsed and expanded, for the assistant widget.
 */
namespace syrarix.UI;

public enum AssistantWidgetMode
{
    Collapsed,
    Expanded
}
