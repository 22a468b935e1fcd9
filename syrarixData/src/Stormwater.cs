/*
 * Stormwater documentation keys under the stormwater prefix, grouped by control type: toggle,
 * selection, slider, flowlines, gradient and range. Only the string values act as keys.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Stormwater
    {
        public const string SurfaceFlowlinesMode = "stormwater.toggle.surface-flowlines";
        public const string TerrainMesh = "stormwater.selection.terrain";
        public const string BuildingMeshes = "stormwater.selection.buildings";
        public const string Rain = "stormwater.slider.rain";
        public const string FlowlineCount = "stormwater.flowlines.count";
        public const string FlowlineLength = "stormwater.flowlines.length";
        /// <summary>
        /// Depth and velocity each get a gradient key and a range key; each pair shares its last
        /// segment and differs in section.
        /// </summary>
        public const string DepthVelocityMode = "stormwater.toggle.depth-velocity";
        public const string DepthGradient = "stormwater.gradient.depth";
        public const string VelocityGradient = "stormwater.gradient.velocity";
        public const string DepthRange = "stormwater.range.depth";
        public const string VelocityRange = "stormwater.range.velocity";
        public const string Thickness = "stormwater.slider.thickness";
        public const string Resolution = "stormwater.slider.resolution";
        public const string LiveRecordingMode = "stormwater.toggle.live-recording";
        /// <summary>
        /// No parent statistics key exists here; the copy key sits directly under
        /// stormwater.statistics.
        /// </summary>
        public const string StatisticsCopy = "stormwater.statistics.copy";
    }
}
