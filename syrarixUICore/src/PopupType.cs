/*
 * Popup kinds; Dropdown is an alias equal to DropDown.
 */
namespace syrarix.UI.Core;

public enum PopupType
{
    Normal,
    Tooltip,
    Flyout,
    DropDown,
    Dialog,
    Dropdown = DropDown
}
