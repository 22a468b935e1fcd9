/*
 * Terrain documentation keys under the terrain prefix, split into actions, modifiers, appearance
 * and item sections.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Terrain
    {
        public const string AddTerrain = "terrain.actions.add";
        /// <summary>
        /// Modifiers maps to modifiers.add, so the key carries an add segment that the name lacks.
        /// </summary>
        public const string Modifiers = "terrain.modifiers.add";
        public const string ElevationGradient = "terrain.appearance.elevation";
        public const string Wireframe = "terrain.appearance.wireframe";
        public const string Display = "terrain.appearance.display";
        /// <summary>
        /// The last three keys share the item section.
        /// </summary>
        public const string FindObject = "terrain.item.find";
        public const string ToggleVisibility = "terrain.item.visibility";
        public const string DeleteTerrain = "terrain.item.delete";
    }
}
