/*
 * Bridges core GIS results into RhinoCommon types. FetchAndConvertAsync builds a provider
 * registry, runs the core site-context fetch and returns the terrain and building meshes both as
 * core meshes and as converted Rhino meshes. CurveToPolygon2D flattens a Rhino curve into an XY
 * float polygon for core geometry code, and local elevation files go straight to the core
 * importer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS;
using syrarix.Utils;
using syrarix.Core.GIS.Providers;

namespace syrarix.GIS
{
    /// <summary>
    /// Carries each mesh set twice: the Rhino lists come from CoreMeshesToRhino and may be shorter
    /// than the matching core lists, since failed conversions are dropped.
    /// </summary>
    public class RhinoSiteContextResult
    {
        public List<Mesh> TerrainMeshes { get; set; }
        public List<Mesh> BuildingMeshes { get; set; }
        public List<(TreeParameters Params, double Lat, double Lon, double Alt)> Trees { get; set; }
        public string? BuildingProviderUsed { get; set; }
        public string? TerrainProviderUsed { get; set; }
        public List<CoreMesh> TerrainCoreMeshes { get; set; }
        public List<CoreMesh> BuildingCoreMeshes { get; set; }
    }

    public static class SiteContextAdapter
    {
        /// <summary>
        /// Returns an empty list for null input; meshes whose conversion returns null are skipped,
        /// so positions in the result need not match positions in the input.
        /// </summary>
        public static List<Mesh> CoreMeshesToRhino(List<CoreMesh> coreMeshes)
        {
            if (coreMeshes == null) return new List<Mesh>();
            var rhinoMeshes = new List<Mesh>(coreMeshes.Count);
            foreach (var cm in coreMeshes)
            {
                var m = cm.ToRhinoMesh(false);
                if (m != null) rhinoMeshes.Add(m);
            }
            return rhinoMeshes;
        }

        public static Polygon2D? CurveToPolygon2D(Curve curve, double tolerance)
        {
            if (curve == null) return null;
            Polyline polyline;
            if (curve is PolylineCurve plc) plc.TryGetPolyline(out polyline);
            else curve.TryGetPolyline(out polyline);
            // The curve is not already a polyline, so it is approximated by segments, with the
            // tolerance used for both distance and angle.
            if (polyline == null)
            {
                var converted = curve.ToPolyline(tolerance, tolerance, 0.1, 1000);
                if (converted == null) return null;
                converted.TryGetPolyline(out polyline);
            }
            if (polyline == null || polyline.Count < 3) return null;
            var points = polyline.ToList();
            // Remove closing point if duplicate of first
            if (points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) < tolerance)
                points.RemoveAt(points.Count - 1);
            // Z is dropped and coordinates are narrowed to float, interleaved as x,y; a closed
            // square of five points becomes four vertices and eight floats.
            var coords = new float[points.Count * 2];
            for (int i = 0; i < points.Count; i++)
            {
                coords[i * 2] = (float)points[i].X;
                coords[i * 2 + 1] = (float)points[i].Y;
            }
            return new syrarix.Core.Geometry.Polygon2D(coords);
        }

        /// <summary>
        /// Reads local elevation models (GeoTIFF, ASCII XYZ) into terrain meshes in document
        /// units; files that cannot be read are logged and left out.
        /// </summary>
        public static List<CoreMesh> ImportLocalTerrainFiles(
            IReadOnlyList<string> paths,
            CoordinateTransformer transformer,
            double metersToDoc,
            Action<string>? logger,
            CancellationToken ct)
        {
            return LocalDemImporter.ReadAsCoreMeshes(paths, transformer, metersToDoc, null, logger, null, ct);
        }

        public static async Task<RhinoSiteContextResult> FetchAndConvertAsync(
            double lat, double lon, double radiusMeters,
            string countryCode,
            CoordinateTransformer transformer,
            double metersToDoc,
            SiteContextOptions options,
            Action<string>? logger = null,
            Action<SiteContextProgress>? onProgress = null,
            CancellationToken ct = default)
        {
            // A new registry is filled by DataSourceCatalog.RegisterAll on every call, so the
            // registry object is not shared between fetches.
            var registry = new syrarix.Core.GIS.Providers.GisProviderRegistry();
            syrarix.Core.GIS.Providers.DataSourceCatalog.RegisterAll(registry);
            var service = new syrarix.Core.GIS.SiteContextService(registry);
            var result = await service.FetchAsync(
                lat, lon, radiusMeters, countryCode,
                transformer, metersToDoc, options,
                logger, onProgress, ct);

            // Trees and provider names pass through unchanged, and the core mesh lists are kept
            // alongside the converted ones.
            return new RhinoSiteContextResult
            {
                TerrainMeshes = CoreMeshesToRhino(result.TerrainMeshes),
                BuildingMeshes = CoreMeshesToRhino(result.BuildingMeshes),
                Trees = result.Trees,
                BuildingProviderUsed = result.BuildingProviderUsed,
                TerrainProviderUsed = result.TerrainProviderUsed,
                TerrainCoreMeshes = result.TerrainMeshes,
                BuildingCoreMeshes = result.BuildingMeshes,
            };
        }
    }
}
