using Rhino;
using syrarix.Commands;

namespace syrarix.GIS
{
    /// <summary>What the plug-in shows once a site import has finished.</summary>
    internal static class SiteContextApplication
    {
        /// <summary>Leaves the views at the imported extents and on the Diagram tab; runs on the UI thread.</summary>
        internal static void ApplyImportedUiState(RhinoDoc doc) => ImportSiteContextCommand.ActivateDiagramPreviewAfterImport(doc);
    }
}
