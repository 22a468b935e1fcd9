/*
 * Hands the four services, in order, to a new SunlightPanel and returns it as a Control.
 */
using syrarix.Data.Interfaces;
using syrarix.UI.Core;

namespace syrarix.UI;

public static class Sunlight
{
    /// <summary>
    /// Each call builds a new panel, and no instance is cached.
    /// </summary>
    public static Control Build(
        IGlobalSettings globalSettings,
        ISunlightManager manager,
        IAIService aiService,
        IClipboardService clipboardService) =>
        new SunlightPanel(globalSettings, manager, aiService, clipboardService);
}
