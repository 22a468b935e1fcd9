/*
 * Turns building footprints into extruded CoreMesh buildings with roofs. StreamBuildingsAsync
 * hands each tile of features that OsmService loads to ConvertFeaturesToMeshes, which the Overture
 * building provider also calls, and forwards only non-empty mesh batches. Conversion first runs
 * the features through BuildingStructureResolver. It then projects each polygon's rings into
 * document units, derives base, wall and roof heights from the feature's tags, and falls back to a
 * plain extrusion when the roofed builder returns null. A feature that fails at any step is
 * dropped on its own, so a batch can hold fewer meshes than features.
 */
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using Newtonsoft.Json.Linq;

namespace syrarix.Core.GIS.Providers;

/// <summary>
/// Building provider backed by OpenStreetMap via OsmService.
/// </summary>
public class OsmBuildingProvider : IBuildingProvider
{
    /// <summary>
    /// Used when a feature carries no height of its own. It is in meters and is scaled by
    /// metersToDoc like every other height.
    /// </summary>
    private const float DefaultBuildingHeight = 10.0f; // 10 Meters

    public ProviderCoverage Coverage { get; } = new()
    {
        ProviderId = "osm-global",
        DisplayName = "OpenStreetMap Buildings",
        Categories = GisDataCategory.Buildings,
        Priority = 1, // OSM is the fallback, lower priority than Overture
        CountryCodes = null // Global coverage
    };

    public async Task StreamBuildingsAsync(
        double lat, double lon, double radiusMeters,
        CoordinateTransformer transformer, double metersToDoc, string cacheDir,
        Action<List<CoreMesh>> onBatchReady,
        Action<string>? logger = null, Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        // A fresh OsmService is created per call. Each loaded tile triggers the callback below, so
        // meshes reach onBatchReady tile by tile rather than once at the end.
        var service = new OsmService();
        await service.StreamBuildingsAsync(lat, lon, radiusMeters, cacheDir,
            onTileLoaded: (features) =>
            {
                var meshes = ConvertFeaturesToMeshes(features, transformer, metersToDoc);
                // A tile whose features are all skipped produces no call, so the consumer never
                // receives an empty batch.
                if (meshes.Count > 0)
                {
                    onBatchReady?.Invoke(meshes);
                }
            },
            logger, onProgress, ct);
    }

    /// <summary>
    /// Converts raw GeoJSON features into CoreMesh building meshes.
    /// Centralized mesh-building logic used by both OSM and Overture providers.
    /// </summary>
    internal static List<CoreMesh> ConvertFeaturesToMeshes(
        List<GeoJsonFeature> features,
        CoordinateTransformer transformer,
        double metersToDoc)
    {
        var meshes = new List<CoreMesh>();
        // Features go through the resolver before any filtering, so the loop below works on the
        // resolver's output, not the raw list.
        var resolved = BuildingStructureResolver.ResolveBatch(features, transformer);

        foreach (var feature in resolved)
        {
            if (feature.Properties == null) continue;
            // Point features have no footprint to extrude.
            if (feature.Geometry?.Type == "Point") continue;

            try
            {
                // Ring coordinates come back already projected and multiplied by metersToDoc, so
                // they share units with the heights computed below.
                var (outerRing, holeRings) = ExtractRings(feature, transformer, metersToDoc);
                if (outerRing == null || outerRing.Count < 3) continue;

                // All heights are converted from meters to document units here; e.g. an untagged
                // building with metersToDoc 1000 gets a height of 10000.
                float height = (float)(feature.GetHeight(DefaultBuildingHeight) * metersToDoc);
                float minHeight = (float)(feature.GetMinHeight(0.0f) * metersToDoc);

                float roofHeight = (float)(feature.GetRoofHeight(0.0f) * metersToDoc);
                int roofTypeInt = ParseRoofShape(feature.GetRoofShape());
                float roofDirection = -1f;
                var dir = feature.GetRoofDirection();
                if (dir.HasValue) roofDirection = (float)dir.Value;

                // A missing roof height on a non-flat roof is estimated. With no roof shape tag,
                // ParseRoofShape yields Hipped, so an untagged 10 m building gets a 2.5 m roof
                // over 7.5 m of wall. A flat roof keeps 0, and its walls take the full height.
                if (roofHeight <= 0 && roofTypeInt != CoreMesh.RoofType.Flat)
                {
                    roofHeight = height * 0.25f; // standard gabled/hipped height is approx 25% of total building height
                }

                float wallHeight = height - roofHeight;
                // Walls must rise at least 1.0 document unit above the base; otherwise they take
                // the whole height. Example with metersToDoc 1: height 10, roof 2.5 and minHeight
                // 8 give 7.5 < 9, so wallHeight becomes 10.
                if (wallHeight < minHeight + 1.0f) wallHeight = height;

                // Convert outer ring to flat [x0,y0,x1,y1,...]
                float[] outerFlat = RingToFlatXY(outerRing);

                CoreMesh? mesh;
                // Any hole ring selects the builder variant that cuts the holes out of the
                // footprint.
                if (holeRings != null && holeRings.Count > 0)
                {
                    // Flatten holes
                    var (flatHoles, holeCounts) = HolesToFlat(holeRings);
                    mesh = CoreMesh.CreateBuildingWithRoofAndHoles(outerFlat, flatHoles, holeCounts,
                        minHeight, wallHeight, roofTypeInt, roofHeight, roofDirection);
                }
                else
                {
                    mesh = CoreMesh.CreateBuildingWithRoof(outerFlat, minHeight, wallHeight, roofTypeInt, roofHeight, roofDirection);
                }

                // Fallback
                if (mesh == null)
                {
                    // When the roofed builder returns null, the footprint is extruded flat from
                    // minHeight to the full height, keeping holes if there are any. The holes are
                    // flattened again because the earlier flattening exists only inside the branch
                    // above.
                    if (holeRings != null && holeRings.Count > 0)
                    {
                        var (flatHoles, holeCounts) = HolesToFlat(holeRings);
                        mesh = CoreMesh.ExtrudePolygonWithHoles(outerFlat, flatHoles, holeCounts, minHeight, height);
                    }
                    else
                    {
                        mesh = CoreMesh.ExtrudePolygon(outerFlat, minHeight, height);
                    }
                }

                if (mesh != null)
                {
                    // The source id is copied into the mesh metadata under OsmID. This also
                    // applies to Overture features, since they take this same path.
                    if (feature.Properties!.TryGetValue("id", out var idVal))
                    {
                        mesh.Metadata["OsmID"] = idVal?.ToString();
                    }
                    meshes.Add(mesh);
                }
            }
            catch (Exception)
            {
                // Skip invalid geometries
            }
        }

        return meshes;
    }

    #region Geometry Helpers

    private static (List<(double x, double y)>? outerRing, List<List<(double x, double y)>>? holeRings)
        ExtractRings(GeoJsonFeature feature, CoordinateTransformer transformer, double metersToDoc)
    {
        // Only Polygon and MultiPolygon geometries yield rings. Other types and missing
        // coordinates return (null, null), which the caller skips.
        var coordinatesToken = feature.Geometry?.CoordinatesAsArray;
        if (coordinatesToken == null) return (null, null);

        var geomType = feature.Geometry!.Type;
        if (geomType == "Polygon")
        {
            return ParsePolygonRings(coordinatesToken, transformer, metersToDoc);
        }
        if (geomType == "MultiPolygon")
        {
            // Only the first polygon of a MultiPolygon is used; its other parts are not meshed.
            if (coordinatesToken.Count() > 0)
                return ParsePolygonRings(coordinatesToken[0]!, transformer, metersToDoc);
        }
        return (null, null);
    }

    private static (List<(double x, double y)>? outerRing, List<List<(double x, double y)>>? holeRings)
        ParsePolygonRings(JToken polygonCoords, CoordinateTransformer transformer, double metersToDoc)
    {
        List<(double x, double y)>? outer = null;
        var holes = new List<List<(double x, double y)>>();
        // ringIndex counts every ring, including discarded ones, so index 0 is always the first
        // ring of the GeoJSON polygon.
        int ringIndex = 0;

        foreach (var ringToken in polygonCoords)
        {
            var ring = new List<(double x, double y)>();
            foreach (var coord in ringToken)
            {
                // GeoJSON positions are ordered [longitude, latitude], which is why index 0 is
                // read as the longitude.
                double lon = (double)coord[0]!;
                double lat = (double)coord[1]!;
                var utm = CoordinateTransformer.GeographicToUtm(lon, lat, transformer);
                ring.Add((utm.X * metersToDoc, utm.Y * metersToDoc));
            }

            // Remove closing duplicate
            if (ring.Count > 1 &&
                Math.Abs(ring[0].x - ring[^1].x) < 1e-6 &&
                Math.Abs(ring[0].y - ring[^1].y) < 1e-6)
            {
                // GeoJSON rings repeat their first position at the end; e.g. a square arrives as 5
                // positions and leaves as 4 vertices. The 1e-6 tolerance is in document units,
                // because the points are already scaled.
                ring.RemoveAt(ring.Count - 1);
            }

            // Rings with fewer than three vertices are dropped. If this happens to the first ring,
            // outer stays null and the caller skips the whole feature, even though later rings
            // still go into holes.
            if (ring.Count < 3) { ringIndex++; continue; }

            if (ringIndex == 0)
            {
                outer = ring;
            }
            else
            {
                holes.Add(ring);
            }
            ringIndex++;
        }

        return (outer, holes);
    }

    private static float[] RingToFlatXY(List<(double x, double y)> ring)
    {
        // Interleaves x and y and narrows each double to float; e.g. [(1,2),(3,4)] becomes
        // [1,2,3,4].
        var flat = new float[ring.Count * 2];
        for (int i = 0; i < ring.Count; i++)
        {
            flat[i * 2] = (float)ring[i].x;
            flat[i * 2 + 1] = (float)ring[i].y;
        }
        return flat;
    }

    private static (float[] flatCoords, int[] holeCounts) HolesToFlat(List<List<(double x, double y)>> holes)
    {
        // All holes share one flat array, and counts records how many vertices each hole owns, in
        // order. Holes of 4 and 3 vertices give 14 floats and counts [4,3].
        int total = holes.Sum(h => h.Count) * 2;
        var flat = new float[total];
        var counts = new int[holes.Count];

        int idx = 0;
        for (int h = 0; h < holes.Count; h++)
        {
            counts[h] = holes[h].Count;
            for (int i = 0; i < holes[h].Count; i++)
            {
                flat[idx * 2] = (float)holes[h][i].x;
                flat[idx * 2 + 1] = (float)holes[h][i].y;
                idx++;
            }
        }
        return (flat, counts);
    }

    private static int ParseRoofShape(string? roofShape)
    {
        // A missing shape defaults to Hipped, so untagged buildings get a pitched roof and the 25%
        // roof-height estimate.
        if (string.IsNullOrEmpty(roofShape)) return CoreMesh.RoofType.Hipped;
        // Matching ignores case. Shapes with no RoofType of their own map onto the listed ones:
        // dome, onion and round become Dome; gambrel, saltbox and skillion become Gabled;
        // half-hipped and mansard become Hipped. Any unknown value falls back to Hipped.
        switch (roofShape.ToLowerInvariant())
        {
            case "flat":          return CoreMesh.RoofType.Flat;
            case "gabled":        return CoreMesh.RoofType.Gabled;
            case "hipped":        return CoreMesh.RoofType.Hipped;
            case "pyramidal":     return CoreMesh.RoofType.Pyramidal;
            case "dome":          return CoreMesh.RoofType.Dome;
            case "onion":         return CoreMesh.RoofType.Dome;
            case "cone":          return CoreMesh.RoofType.Cone;
            case "half-hipped":   return CoreMesh.RoofType.Hipped;
            case "gambrel":       return CoreMesh.RoofType.Gabled;
            case "mansard":       return CoreMesh.RoofType.Hipped;
            case "round":         return CoreMesh.RoofType.Dome;
            case "saltbox":       return CoreMesh.RoofType.Gabled;
            case "skillion":      return CoreMesh.RoofType.Gabled;
            default:              return CoreMesh.RoofType.Hipped;
        }
    }

    #endregion
}
