/*
 * Documentation keys for the start screen, grouped into location, actions, import and advanced
 * sections under the start prefix. Only the string values act as keys.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Start
    {
        public const string LocationSearch = "start.location.search";
        public const string ProceedWithoutData = "start.actions.proceed-without-data";
        public const string SiteOutline = "start.location.site-outline";
        public const string ContextExtent = "start.location.context-extent";
        public const string ProjectNorth = "start.location.project-north";
        public const string SetUpProject = "start.actions.set-up-project";
        public const string ImportClimate = "start.import.climate";
        public const string ImportTerrain = "start.import.terrain";
        public const string ImportBuildings = "start.import.buildings";
        public const string ImportTrees = "start.import.trees";
        /// <summary>
        /// PointClouds and PointCloudFiles are distinct keys, import.point-clouds and
        /// import.point-cloud-files, and are easy to confuse when editing.
        /// </summary>
        public const string ImportPointClouds = "start.import.point-clouds";
        public const string PointCloudFiles = "start.import.point-cloud-files";
        /// <summary>
        /// The last three keys form the advanced section.
        /// </summary>
        public const string CoordinatePlacement = "start.advanced.coordinate-placement";
        public const string ProjectionSearch = "start.advanced.projection-search";
        public const string TerrainAccuracy = "start.advanced.terrain-accuracy";
    }
}
