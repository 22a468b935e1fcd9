/*
 * Documentation keys for the biodiversity HUD; each value, not its constant name, is the key, so
 * HabitatAction resolves to primary-action.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Biodiversity
    {
        public const string HabitatAction = "biodiversity.hud.primary-action";
        public const string ToolModes = "biodiversity.hud.tool-modes";
        public const string SunPreview = "biodiversity.hud.sun-preview";
    }
}
