/*
 * Tutorial documentation keys under the tutorial prefix, split across overview, topbar, workflow,
 * sidebar and start sections.
 */
namespace syrarix.Data;

public static partial class DocumentationIds
{
    public static class Tutorial
    {
        public const string Overview = "tutorial.overview";
        public const string TopBarTabs = "tutorial.topbar.tabs";
        /// <summary>
        /// The four workflow keys share tutorial.workflow and differ only in their last segment.
        /// </summary>
        public const string SelectGeometry = "tutorial.workflow.select-geometry";
        public const string AdjustParameters = "tutorial.workflow.adjust-parameters";
        public const string Appearance = "tutorial.workflow.appearance";
        public const string Export = "tutorial.workflow.export";
        public const string SidebarExpertMode = "tutorial.sidebar.expert-mode";
        public const string SidebarTutorial = "tutorial.sidebar.tutorial";
        /// <summary>
        /// StartImports belongs to the tutorial module even though its section is named start.
        /// </summary>
        public const string StartImports = "tutorial.start.imports";
    }
}
