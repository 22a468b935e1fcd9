namespace syrarix.UI.Core.Controls;

/// <summary>
/// Visual shape of a map pin. Only Circle is drawn today; the rest are accepted now so call sites can express
/// intent from day one and renderers can add the remaining shapes without a data-model change.
/// </summary>
public enum MapPinShape
{
    /// <summary>
    /// Circle is the zero value, so pins default to the one drawn shape.
    /// </summary>
    Circle,
    Diamond,
    Square,
    Triangle,
    Pin = Circle
}
