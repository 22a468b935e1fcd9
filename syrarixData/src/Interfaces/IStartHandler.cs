/*
 * Declares the project start-up steps. These are picking or clearing a site outline, setting the
 * context extent and location, and choosing climate, terrain, building, tree and point cloud
 * files. A final step imports site context asynchronously, with an optional progress callback and
 * a cancel call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace syrarix.Data.Interfaces
{
    public interface IStartHandler
    {
        double DefaultContextExtentMeters { get; }
        NumericalBinding SiteOutlineCount { get; }

        Task PickSiteOutlineAsync(double initialRadius);
        void RemoveSiteOutline();
        void ClearSiteOutline();
        void SetContextExtent(double radius);

        void SetLocation(LocationResult location, bool fetchClimateData);
        void ShowSiteImportPreview();

        string SelectClimateFile();
        string[] SelectTerrainFiles();
        string[] SelectBuildingFiles();
        string[] SelectTreePointFiles();
        /// <summary>
        /// The return type is nullable, so callers must handle null as well as an empty list.
        /// </summary>
        List<TreeSurveyImportPlan>? ConfigureTreeSurveyImport(IReadOnlyList<string> filePaths);
        string[] SelectPointCloudFiles();

        Task<bool> ImportSiteContextAsync(
            double lat,
            double lon,
            double radius,
            SiteContextImportOptions? options = null,
            Action<SiteContextImportProgress>? progress = null);
        void CancelSiteContextImport();
    }

}
