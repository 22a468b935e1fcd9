using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using syrarix.Commands;
using syrarix.Core.Geolocation;
using syrarix.Data;

namespace syrarix.GIS
{
    /// <summary>
    /// The entry the site-context command and its programmatic form share: runs one import on
    /// ImportSiteContextCommand's pipeline, in the document's units, with the map key of the
    /// settings and the point-cloud download dialog as the confirmation.
    /// </summary>
    internal static class SiteImportCoordinator
    {
        internal static Task<bool> RunImportAsync(
            RhinoDoc doc,
            double lat,
            double lon,
            CoordinateTransformer transformer,
            double radiusMeters,
            SiteContextFetcher.TextureMode textureMode,
            SiteContextImportOptions options,
            Curve plotBoundary,
            Action<string> logger,
            CancellationToken token,
            Action<SiteContextImportProgress> importProgress = null)
        {
            double metersToDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            return ImportSiteContextCommand.ExecuteImportAsync(
                doc, lat, lon, radiusMeters, textureMode, transformer, metersToDoc, plotBoundary,
                SyrarixData.GlobalSettings?.MapSettings?.ApiKey, options, logger, token, importProgress,
                (info, ct) => ImportSiteContextCommand.ConfirmPointCloudDownloadAsync(doc, info, ct));
        }
    }
}
