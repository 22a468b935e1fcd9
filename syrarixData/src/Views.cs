/*
 * Views documentation keys under the views prefix, grouped as toggle, selection, color, gradient,
 * slider, advanced, mode and statistics. Only the string values act as keys.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Views
    {
        public const string SingleMultipleMode = "views.toggle.single-multiple";
        /// <summary>
        /// The selection keys split into single-object, analysis, focus and context.
        /// </summary>
        public const string SingleObject = "views.selection.single-object";
        public const string AnalysisMeshes = "views.selection.analysis";
        public const string FocusMeshes = "views.selection.focus";
        public const string ContextMeshes = "views.selection.context";
        /// <summary>
        /// Single uses a color key and multiple a gradient key, in line with the single-multiple
        /// toggle key above.
        /// </summary>
        public const string SingleColor = "views.color.single";
        public const string MultipleGradient = "views.gradient.multiple";
        public const string Resolution = "views.slider.resolution";
        public const string Distance = "views.slider.distance";
        public const string MaxDistance = "views.slider.max-distance";
        public const string MaxScore = "views.slider.max-score";
        public const string Sides = "views.advanced.sides";
        public const string ScoreMode = "views.mode.score";
        /// <summary>
        /// A second gradient key under views.gradient, separate from the multiple gradient.
        /// </summary>
        public const string LineOfSightGradient = "views.gradient.line-of-sight";
        public const string Angle = "views.slider.angle";
        public const string Tilt = "views.slider.tilt";
        public const string Opacity = "views.slider.opacity";
        public const string StatisticsCopy = "views.statistics.copy";
    }
}
