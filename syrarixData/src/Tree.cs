/*
 * Tree documentation keys under the tree prefix, grouped into parameters, actions, advanced and
 * appearance sections.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Tree
    {
        /// <summary>
        /// The six parameter keys end in the same word as their constant names.
        /// </summary>
        public const string Shape = "tree.parameters.shape";
        public const string Height = "tree.parameters.height";
        public const string Diameter = "tree.parameters.diameter";
        public const string Lift = "tree.parameters.lift";
        public const string Bulge = "tree.parameters.bulge";
        public const string Complexity = "tree.parameters.complexity";
        public const string AddGenerator = "tree.actions.add-generator";
        public const string Randomize = "tree.actions.randomize";
        public const string Unify = "tree.actions.unify";
        public const string Porosity = "tree.advanced.porosity";
        public const string Opacity = "tree.appearance.opacity";
        /// <summary>
        /// SeasonOverride maps to advanced.season without override, and sits in advanced with
        /// Porosity.
        /// </summary>
        public const string SeasonOverride = "tree.advanced.season";
    }
}
