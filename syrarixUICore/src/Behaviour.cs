namespace syrarix.UI.Core;

/// <summary>
/// Settings of how the toolkit's screens behave, read when a screen is built.
/// </summary>
public static class Behaviour
{
    /// <summary>
    /// Screens built while this is set force high contrast on their main panels
    /// (<see cref="Panel.ForceHighContrast"/>): plain backgrounds without gradients.
    /// </summary>
    public static bool HighContrast { get; set; }
}
