/*
 * Prepares site-context data for import and bakes trees into the Rhino document. Building geometry
 * is flattened to plan-view triangles and quads for a footprint index that can drop trees standing
 * inside buildings. Trees are set on terrain by a height function from CreateHeightProvider, then
 * baked in one action and split into plot and context trees when a plot boundary exists.
 * Coordinate transformers come from the settings location's UTM zone or from an EPSG projection;
 * ApplyAutomaticLocalTerrainProjection can fill that projection from local DEM files. It must run
 * before InitializeImportTransformer and UpdateViewportMapProjection for those two methods to see
 * its choice.
 */
namespace syrarix.Commands
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using syrarix.Core.Geolocation;
    using syrarix.Core.GIS;
    using syrarix.Data;
    using syrarix.Data.Interfaces;
    using syrarix.GIS;
    using Rhino;
    using Rhino.Commands;
    using Rhino.DocObjects;
    using Rhino.Geometry;
    using Rhino.Geometry.Collections;
    using Rhino.Geometry.Intersect;
    using Rhino.Input;
    using Rhino.Input.Custom;

    public partial class ImportSiteContextCommand : Command
    {
        /// <summary>
        /// Picks a mesh source by geometry type. Meshes are used as they are. Extrusions use their
        /// cached mesh, or a fast render mesh built from the surface. Breps use the object's render
        /// meshes, or a fresh fast mesh of the brep. A null object, null geometry or any other
        /// geometry type adds nothing.
        /// </summary>
        private static void AddBuildingFootprint(
            BuildingFootprintIndex.Builder builder,
            Rhino.DocObjects.RhinoObject obj)
        {
            GeometryBase geometry = obj?.Geometry;

            switch (geometry)
            {
                case Mesh mesh:
                    AddMeshFootprint(builder, mesh);
                    break;
                case Extrusion extrusion:
                    // GetMesh returns null when no mesh is cached, so the extrusion surface is
                    // meshed on the spot.
                    AddMeshFootprint(
                        builder,
                        extrusion.GetMesh(MeshType.Any) ??
                        Mesh.CreateFromSurface(extrusion, MeshingParameters.FastRenderMesh));
                    break;
                case Brep brep:
                    Mesh[] renderMeshes = obj.GetMeshes(MeshType.Render);
                    if (renderMeshes != null && renderMeshes.Length > 0)
                    {
                        foreach (Mesh mesh in renderMeshes)
                            AddMeshFootprint(builder, mesh);
                        // Leaves the switch once render meshes were used, so the brep is not
                        // meshed a second time below.
                        break;
                    }

                    Mesh[] brepMeshes = Mesh.CreateFromBrep(
                        brep,
                        MeshingParameters.FastRenderMesh);
                    if (brepMeshes != null)
                    {
                        foreach (Mesh mesh in brepMeshes)
                            AddMeshFootprint(builder, mesh);
                    }
                    break;
            }
        }

        /// <summary>
        /// Projects every face onto the XY plane by dropping Z. Roofs, floors and walls all reach
        /// the builder, and vertical walls collapse to zero-area shapes in plan. A null mesh or a
        /// mesh with no faces adds nothing.
        /// </summary>
        private static void AddMeshFootprint(
            BuildingFootprintIndex.Builder builder,
            Mesh mesh)
        {
            if (mesh == null || mesh.Faces.Count == 0)
                return;

            MeshVertexList vertices = mesh.Vertices;
            foreach (MeshFace face in mesh.Faces)
            {
                // RhinoCommon stores a triangle with C repeated as D, so only quads read the
                // fourth vertex.
                Point3f a = vertices[face.A];
                Point3f b = vertices[face.B];
                Point3f c = vertices[face.C];

                if (face.IsQuad)
                {
                    Point3f d = vertices[face.D];
                    builder.AddQuad(
                        a.X, a.Y,
                        b.X, b.Y,
                        c.X, c.Y,
                        d.X, d.Y);
                }
                else
                {
                    builder.AddTriangle(
                        a.X, a.Y,
                        b.X, b.Y,
                        c.X, c.Y);
                }
            }
        }

        /// <summary>
        /// Filters, grounds and bakes trees, and returns how many were placed. The input Z is
        /// ignored: each tree's height comes from heightProvider. The heightProvider call uses
        /// x/scaleFactor, and its result is multiplied back by scaleFactor. With scaleFactor 1000
        /// and x 5000, the provider gets 5. Its ray runs at 5000, and a hit at 12000 comes back as
        /// 12, which is stored as 12000, so the stored Z is in the same units as x and y.
        /// </summary>
        private static int ProcessAndBakeTrees(
            RhinoDoc doc,
            List<(TreeParameters Params, double X, double Y, double Z)> treeData,
            double scaleFactor,
            Func<Point3d, double> heightProvider,
            Curve plotBoundary,
            ThrottledProgress progress,
            TreeSeason treeSeason,
            BuildingFootprintIndex? buildingFootprints = null,
            Action<string>? logger = null,
            System.Threading.CancellationToken token = default)
        {
            // Empty or null input still marks progress complete, so the caller's progress display
            // does not stall.
            if (treeData == null || treeData.Count == 0)
            {
                progress.SetComplete();
                return 0;
            }

            var treeBag = new ConcurrentBag<(TreeParameters, Point3d)>();
            int completed = 0;
            int discardedBuildingTrees = 0;
            bool hasBuildingFootprints = buildingFootprints != null && !buildingFootprints.IsEmpty;
            progress.SetProgress(0, treeData.Count, 0.7, 0.3);

            for (int i = 0; i < treeData.Count; i++)
            {
                // Baking happens only after this loop, so a cancellation here throws before
                // anything is added to the document.
                token.ThrowIfCancellationRequested();

                var (treeParams, x, y, z) = treeData[i];
                // Progress advances before the filters, so dropped trees still count toward
                // completion.
                progress.SetProgress(++completed, treeData.Count, 0.7, 0.3);

                // The footprint test uses the raw x and y, before the division by scaleFactor.
                if (hasBuildingFootprints && buildingFootprints.Contains(x, y))
                {
                    discardedBuildingTrees++;
                    continue;
                }
                double scaledX = x / scaleFactor;
                double scaledY = y / scaleFactor;

                double terrainZ = heightProvider(new Point3d(scaledX, scaledY, 0));
                // A NaN height means no terrain lay under the tree. Such trees are dropped
                // silently and are not counted in the building log message.
                if (!double.IsFinite(terrainZ))
                    continue;

                // Every kept tree gets the requested season, whatever its parameters held before.
                treeParams.Season = treeSeason;
                treeBag.Add((treeParams, new Point3d(x, y, terrainZ * scaleFactor)));
            }

            if (discardedBuildingTrees > 0 && logger != null)
                logger($"Trees: dropped {discardedBuildingTrees} standing inside buildings.");

            if (!treeBag.IsEmpty)
            {
                // Splitting, baking and the redraw are handed over together as one action, along
                // with the cancellation token.
                SiteImportUi.Invoke(doc, () =>
                {
                    if (plotBoundary != null)
                    {
                        // Trees inside the plot boundary are baked with the true flag; the rest
                        // are baked as context trees with false.
                        var splitResult = SiteContextSplitter.SortTrees(treeBag, plotBoundary);
                        if (splitResult.PlotTrees.Count > 0)
                            SiteContextBaker.BakeTrees(doc, splitResult.PlotTrees, true);
                        if (splitResult.ContextTrees.Count > 0)
                            SiteContextBaker.BakeTrees(doc, splitResult.ContextTrees, false);
                    }
                    else
                    {
                        SiteContextBaker.BakeTrees(doc, treeBag);
                    }
                    doc.Views.Redraw();
                }, token);
            }
            progress.SetComplete();
            // The count covers only trees that survived the building and terrain filters, whether
            // or not a boundary split them.
            return treeBag.Count;
        }

        /// <summary>
        /// Follows the same grounding and baking flow as ProcessAndBakeTrees, but has no
        /// building-footprint filter. Each record's attribute dictionary travels with its tree into
        /// the bake. Positions come from record.X and record.Y, and the height is the provider's
        /// result multiplied by scaleFactor.
        /// </summary>
        private static int ProcessAndBakeSurveyTrees(
            RhinoDoc doc,
            List<TreeSurveyRecord> records,
            double scaleFactor,
            Func<Point3d, double> heightProvider,
            Curve plotBoundary,
            ThrottledProgress progress,
            TreeSeason treeSeason,
            System.Threading.CancellationToken token = default)
        {
            if (records == null || records.Count == 0)
            {
                progress.SetComplete();
                return 0;
            }

            var treeBag = new ConcurrentBag<(TreeParameters, Point3d, IReadOnlyDictionary<string, string>)>();
            int completed = 0;
            progress.SetProgress(0, records.Count, 0.7, 0.3);

            for (int i = 0; i < records.Count; i++)
            {
                token.ThrowIfCancellationRequested();

                var record = records[i];
                progress.SetProgress(++completed, records.Count, 0.7, 0.3);

                double scaledX = record.X / scaleFactor;
                double scaledY = record.Y / scaleFactor;
                double terrainZ = heightProvider(new Point3d(scaledX, scaledY, 0));
                if (!double.IsFinite(terrainZ))
                    continue;

                var treeParams = record.Parameters;
                treeParams.Season = treeSeason;
                treeBag.Add((treeParams, new Point3d(record.X, record.Y, terrainZ * scaleFactor), record.Attributes));
            }

            if (!treeBag.IsEmpty)
            {
                SiteImportUi.Invoke(doc, () =>
                {
                    if (plotBoundary != null)
                    {
                        // The selector hands the splitter each tuple's position (Item2), so the
                        // attributes stay attached to their tree in both groups.
                        var (plotTrees, siteTrees) = SiteContextSplitter.SortByPoint(
                            treeBag,
                            tree => tree.Item2,
                            plotBoundary);
                        if (plotTrees.Count > 0)
                            SiteContextBaker.BakeTrees(doc, plotTrees, true);
                        if (siteTrees.Count > 0)
                            SiteContextBaker.BakeTrees(doc, siteTrees, false);
                    }
                    else
                    {
                        SiteContextBaker.BakeTrees(doc, treeBag);
                    }
                    doc.Views.Redraw();
                }, token);
            }

            progress.SetComplete();
            return treeBag.Count;
        }

        private static CoordinateTransformer InitializeTransformer(IGlobalSettings settings)
        {
            return InitializeTransformer(
                settings,
                settings.Latitude,
                settings.Longitude);
        }

        /// <summary>
        /// The UTM zone is derived from the given coordinates. Latitude 0 counts as northern
        /// hemisphere because of the &gt;= test. Project north is copied from the settings, so
        /// models rotated there stay rotated.
        /// </summary>
        private static CoordinateTransformer InitializeTransformer(IGlobalSettings settings, double lat, double lon)
        {
            var transformer = new CoordinateTransformer();
            int zone = CoordinateReferenceSystemCatalog.CalculateUtmZone(lat, lon);
            bool isNorth = lat >= 0;
            transformer.UpdateUtmSettings(zone, isNorth);
            transformer.ProjectNorthDegrees = settings.ProjectNorth.CurrentValue;
            return transformer;
        }

        /// <summary>
        /// Returns the local transformer unchanged unless geolocation is enabled and an EPSG code
        /// is set. Callers can therefore detect "no reprojection" by reference equality, as
        /// PreparePlotBoundaryForImport does. Otherwise it builds a transformer for that projected
        /// CRS with zero rotation and a zero origin. An EPSG code the catalog cannot resolve throws
        /// instead of falling back.
        /// </summary>
        private static CoordinateTransformer InitializeImportTransformer(
            SiteContextImportOptions options,
            CoordinateTransformer localTransformer,
            Action<string>? logger = null)
        {
            if (options == null)
                options = SiteContextImportOptions.Default;

            if (!options.GeolocateImportedGeometry ||
                !options.OutputProjectionEpsgCode.HasValue)
            {
                return localTransformer;
            }

            if (!CoordinateReferenceSystemCatalog.TryGetProjected(
                    options.OutputProjectionEpsgCode.Value,
                    out var outputProjection))
            {
                throw new InvalidOperationException(
                    $"Could not resolve projected CRS EPSG:{options.OutputProjectionEpsgCode.Value}.");
            }

            var outputTransformer = new CoordinateTransformer();
            outputTransformer.UpdateCoordinateReferenceSystem(outputProjection);
            outputTransformer.ProjectNorthDegrees = 0;
            outputTransformer.OriginPoint = new syrarix.Core.Geometry.Vector3d(0, 0, 0);

            logger?.Invoke(
                $"Output CRS: EPSG:{outputProjection.EpsgCode} {outputProjection.Name}");
            return outputTransformer;
        }

        /// <summary>
        /// Acts only when geolocation is off, no output EPSG code is set, and local terrain paths
        /// exist. In that case it writes into options directly: it switches geolocation on and sets
        /// the EPSG code from the DEM files.
        /// </summary>
        private static void ApplyAutomaticLocalTerrainProjection(
            SiteContextImportOptions options,
            Action<string>? logger = null)
        {
            if (options == null || options.GeolocateImportedGeometry ||
                options.OutputProjectionEpsgCode.HasValue ||
                options.LocalTerrainFilePaths == null ||
                options.LocalTerrainFilePaths.Count == 0)
            {
                return;
            }

            // Keeps only supported files that exist and report a projection. The null-conditional
            // comparison makes a missing projection, or an EPSG code of zero or less, fail the
            // filter. List order follows LocalTerrainFilePaths.
            var detectedProjections = options.LocalTerrainFilePaths
                .Where(LocalDemImporter.IsSupportedFile)
                .Where(File.Exists)
                .Select(path => new
                {
                    Path = path,
                    Projection = LocalDemImporter.TryGetProjectedCoordinateReferenceSystem(path, out var projection)
                        ? projection
                        : null
                })
                .Where(result => result.Projection?.EpsgCode > 0)
                .ToList();

            if (detectedProjections.Count == 0)
                return;

            // The first qualifying file wins. If two files report different codes, the first
            // file's code is used and a second log line warns about the mismatch.
            var selected = detectedProjections[0];
            options.GeolocateImportedGeometry = true;
            options.OutputProjectionEpsgCode = selected.Projection.EpsgCode;

            var epsgCodes = detectedProjections
                .Select(result => result.Projection.EpsgCode)
                .Distinct()
                .ToList();
            logger?.Invoke(
                $"Output CRS: auto-detected EPSG:{selected.Projection.EpsgCode} {selected.Projection.Name} " +
                $"from {Path.GetFileName(selected.Path)}.");
            if (epsgCodes.Count > 1)
            {
                logger?.Invoke(
                    "Local DEM files use multiple projected CRSs; using the first DEM CRS as the output coordinate system.");
            }
        }

        /// <summary>
        /// Pushes the chosen projection into the global map settings. Unlike
        /// InitializeImportTransformer, an unresolvable code is ignored here rather than thrown.
        /// </summary>
        private static void UpdateViewportMapProjection(SiteContextImportOptions options)
        {
            if (options?.GeolocateImportedGeometry != true ||
                !options.OutputProjectionEpsgCode.HasValue)
            {
                return;
            }

            if (!CoordinateReferenceSystemCatalog.TryGetProjected(
                    options.OutputProjectionEpsgCode.Value,
                    out var projection))
            {
                return;
            }

            SyrarixData.GlobalSettings?.MapSettings
                ?.SetProjectedCoordinateReferenceSystem(projection);
        }

        private static void SetProjectOrigin(CoordinateTransformer transformer, double lat, double lon)
        {
            // The world point is built with longitude as X and latitude as Y.
            var worldPt = new syrarix.Core.Geometry.Vector3d(lon, lat, 0);
            transformer.OriginPoint = transformer.WorldToProjected(worldPt);
        }

        /// <summary>
        /// Moves a boundary from the source transformer's model space into the target's. The curve
        /// is flattened to a polyline. Each vertex goes from document units to meters, through
        /// ModelToWorld on the source and WorldToModel on the target, and back to document units.
        /// The original Z is kept. The result is null when the curve cannot be flattened or the
        /// result has fewer than four points.
        /// </summary>
        private static Curve PreparePlotBoundaryForImport(
            Curve plotBoundary,
            CoordinateTransformer sourceTransformer,
            CoordinateTransformer targetTransformer,
            double docToMeters,
            double metersToDoc,
            double tolerance)
        {
            // Same instance means InitializeImportTransformer kept the local transformer, so no
            // conversion is needed.
            if (plotBoundary == null || ReferenceEquals(sourceTransformer, targetTransformer))
                return plotBoundary;

            if (!TryGetPolyline(plotBoundary, tolerance, out Polyline sourcePolyline))
                return null;

            var convertedPolyline = new Polyline();
            foreach (Point3d point in sourcePolyline)
            {
                var worldPoint = new syrarix.Core.Geometry.Vector3d(
                    point.X * docToMeters,
                    point.Y * docToMeters,
                    point.Z * docToMeters);

                var sourceProjected = sourceTransformer.ModelToWorld(worldPoint);
                var targetModel = targetTransformer.WorldToModel(sourceProjected);
                convertedPolyline.Add(new Point3d(
                    targetModel.X * metersToDoc,
                    targetModel.Y * metersToDoc,
                    point.Z));
            }

            // An open result is closed by repeating its first point. An open square of 4 corners
            // becomes 5 points, which passes the four-point minimum below.
            if (convertedPolyline.Count > 1 &&
                convertedPolyline[0].DistanceTo(convertedPolyline[convertedPolyline.Count - 1]) > tolerance)
            {
                convertedPolyline.Add(convertedPolyline[0]);
            }

            return convertedPolyline.Count >= 4
                ? new PolylineCurve(convertedPolyline)
                : null;
        }

        /// <summary>
        /// Tries an exact polyline first. Failing that, it approximates the curve with tolerance as
        /// both distance and angle tolerance, and segment lengths between 0.1 and 1000. Fewer than
        /// three points counts as failure.
        /// </summary>
        private static bool TryGetPolyline(Curve curve, double tolerance, out Polyline polyline)
        {
            if (curve.TryGetPolyline(out polyline))
                return polyline != null && polyline.Count >= 3;

            var polylineCurve = curve.ToPolyline(tolerance, tolerance, 0.1, 1000);
            if (polylineCurve == null)
                return false;

            return polylineCurve.TryGetPolyline(out polyline) &&
                polyline != null && polyline.Count >= 3;
        }

        /// <summary>
        /// Returns the settings location with the DefaultRadiusMeters constant. Nothing is read
        /// from the document or the transformer.
        /// </summary>
        private static (double Lat, double Lon, double Radius) GetDefaultLocation(
            RhinoDoc doc,
            IGlobalSettings settings,
            double docToMeters,
            CoordinateTransformer transformer)
        {
            double lat = settings.Latitude;
            double lon = settings.Longitude;

            return (lat, lon, DefaultRadiusMeters);
        }

        /// <summary>
        /// Only TreeSeason 1 selects winter. Any other value, or null options, gives summer.
        /// </summary>
        private static TreeSeason GetTreeSeason(SiteContextImportOptions options) =>
            options?.TreeSeason == 1 ? TreeSeason.Winter : TreeSeason.Summer;

        /// <summary>
        /// Runs the command-line option prompt and writes the choices back into options and the ref
        /// arguments only after the user accepts. On cancel it returns false with nothing written,
        /// and texMode keeps its LandUse default.
        /// </summary>
        private bool GetUserOptions(RhinoDoc doc, ref double lat, ref double lon, ref double radiusDocUnits, out SiteContextFetcher.TextureMode texMode, SiteContextImportOptions options)
        {
            if (options == null)
                options = SiteContextImportOptions.Default;

            texMode = SiteContextFetcher.TextureMode.LandUse;

            GetOption go = new GetOption();
            go.SetCommandPrompt("Import Options");

            OptionDouble optLat = new OptionDouble(lat);
            OptionDouble optLon = new OptionDouble(lon);
            OptionDouble optRad = new OptionDouble(radiusDocUnits);

            OptionToggle optClim = new OptionToggle(options.ClimateData, "No", "Yes");
            OptionToggle optTerr = new OptionToggle(options.Terrain, "No", "Yes");
            OptionToggle optBldg = new OptionToggle(options.Buildings, "No", "Yes");
            OptionToggle optTree = new OptionToggle(options.Trees, "No", "Yes");

            string[] seasonChoices = { "Summer", "Winter" };
            int selectedSeasonIndex = options.TreeSeason == 1 ? 1 : 0;

            // Texture choices follow the enum's declaration order. Index 0 starts selected, so the
            // committed mode comes from this list, not from the LandUse default above.
            var texChoices = Enum.GetValues(typeof(SiteContextFetcher.TextureMode)).Cast<SiteContextFetcher.TextureMode>().ToArray();
            string[] texNames = texChoices.Select(t => t.ToString()).ToArray();
            int selectedTexIndex = 0;
            
            go.AddOptionDouble("Latitude", ref optLat);
            go.AddOptionDouble("Longitude", ref optLon);
            go.AddOptionDouble("Radius", ref optRad);
            go.AddOptionToggle("ClimateData", ref optClim);
            go.AddOptionToggle("Terrain", ref optTerr);
            go.AddOptionToggle("Buildings", ref optBldg);
            go.AddOptionToggle("Trees", ref optTree);

            int listIndexTex = go.AddOptionList("Texture", texNames, selectedTexIndex);
            int listIndexSeason = go.AddOptionList("TreeSeason", seasonChoices, selectedSeasonIndex);
            go.AcceptNothing(true);

            // Number and toggle options update their own objects. List options do not, so their
            // indices are captured by hand on each Option result.
            while (true)
            {
                var res = go.Get();
                if (res == GetResult.Cancel) return false;
                if (res == GetResult.Option)
                {
                    if (go.OptionIndex() == listIndexTex)
                    {
                        selectedTexIndex = go.Option().CurrentListOptionIndex;
                    }
                    if (go.OptionIndex() == listIndexSeason)
                    {
                        selectedSeasonIndex = go.Option().CurrentListOptionIndex;
                    }
                    continue;
                }
                // Any result other than Cancel or Option, such as Enter allowed by AcceptNothing,
                // ends the prompt and commits the values.
                break;
            }

            lat = optLat.CurrentValue;
            lon = optLon.CurrentValue;
            radiusDocUnits = optRad.CurrentValue;
            texMode = texChoices[selectedTexIndex];
            options.ClimateData = optClim.CurrentValue;
            options.Terrain = optTerr.CurrentValue;
            options.Buildings = optBldg.CurrentValue;
            options.Trees = optTree.CurrentValue;
            options.TreeSeason = selectedSeasonIndex;

            return true;
        }

        /// <summary>
        /// Returns a height function that takes points in document units and answers in document
        /// units. Without terrain it answers 0 everywhere. Otherwise it scales X and Y by
        /// scaleFactor into mesh space and casts a downward ray from above all meshes. The nearest
        /// hit, the highest surface, wins, and the hit Z is divided back by scaleFactor.
        /// </summary>
        private static Func<Point3d, double> CreateHeightProvider(
            bool hasTerrain,
            List<Mesh> terrainMeshes,
            double scaleFactor
        )
        {
            if (!hasTerrain || terrainMeshes == null || terrainMeshes.Count == 0)
            {
                return (pt) => 0; // No terrain, assume flat 0 (doc units)
            }

            // Calculate overall bounding box of the terrain to optimize ray origin
            var fullBb = BoundingBox.Unset;
            foreach (var mesh in terrainMeshes)
            {
                fullBb.Union(mesh.GetBoundingBox(true));
            }

            // An invalid combined box falls back to the fixed RayOriginHeight instead of a height
            // above the terrain.
            double rayZ = fullBb.IsValid ? fullBb.Max.Z + RayOriginOffset : RayOriginHeight;

            return (pt) =>
            {
                var start = new Point3d(pt.X * scaleFactor, pt.Y * scaleFactor, rayZ);
                var ray = new Ray3d(start, new Vector3d(0, 0, -1));
                
                double minT = double.MaxValue;
                bool foundAny = false;

                // Raycast against all terrain meshes
                foreach (var terrainMesh in terrainMeshes)
                {
                    double t = Rhino.Geometry.Intersect.Intersection.MeshRay(terrainMesh, ray);
                    // MeshRay gives a negative parameter on a miss, so only non-negative values
                    // are hits.
                    if (t >= 0 && t < minT)
                    {
                        minT = t;
                        foundAny = true;
                    }
                }

                if (!foundAny) return double.NaN; // No intersection with terrain at this X, Y
                
                // The ray direction has unit length, so t is the distance fallen. With rayZ at 220
                // and a hit at t = 150, hitZ is 70.
                double hitZ = rayZ - minT;
                return hitZ / scaleFactor; // Return Z in doc units (unscaled)
            };
        }

        /// <summary>
        /// Scales the mesh in place about the world origin and returns the same instance. Scales
        /// within 0.0001 of 1 are skipped.
        /// </summary>
        private static Mesh ApplyScale(Mesh m, double scale)
        {
            if (Math.Abs(scale - 1.0) > 0.0001)
            {
                m.Transform(Transform.Scale(Point3d.Origin, scale));
            }
            return m;
        }

        /// <summary>
        /// Works on duplicates, so the callers' curves stay unscaled. Null entries and failed
        /// duplicates are skipped. Null input returns null, while an empty list returns an empty
        /// list.
        /// </summary>
        private static List<Curve> DuplicateAndScaleBoundaries(
            List<Curve> boundaries,
            double scale)
        {
            if (boundaries == null)
                return null;

            var result = new List<Curve>(boundaries.Count);
            Transform transform = Transform.Scale(Point3d.Origin, scale);
            foreach (Curve boundary in boundaries)
            {
                if (boundary == null)
                    continue;
                Curve dup = boundary.DuplicateCurve();
                if (dup == null)
                    continue;
                dup.Transform(transform);
                result.Add(dup);
            }
            return result;
        }

        /// <summary>
        /// Turns each boundary into a flat float array x0,y0,x1,y1,… without a closing repeat. The
        /// chord tolerance never drops below 0.001. A closed square flattens to 5 points and
        /// becomes 4 vertices, or 8 floats. The method returns null rather than an empty list when
        /// no boundary is usable.
        /// </summary>
        private static List<float[]> CreateCoreClipBoundaries(
            List<Curve> boundaries,
            double tolerance)
        {
            if (boundaries == null || boundaries.Count == 0)
                return null;

            var result = new List<float[]>(boundaries.Count);
            double chord = Math.Max(tolerance, 0.001);
            foreach (Curve boundary in boundaries)
            {
                if (boundary == null)
                    continue;

                var polyline = boundary.ToPolyline(chord, chord, 0.1, MinRadiusMeters)?.ToPolyline();
                if (polyline == null || polyline.Count < 4)
                    continue;

                int count = polyline.Count;
                // The last point is dropped only when it repeats the first within the chord. An
                // open polyline keeps all of its points.
                if (polyline[0].DistanceTo(polyline[count - 1]) <= chord)
                    count--;
                if (count < 3)
                    continue;

                var flat = new float[count * 2];
                for (int i = 0; i < count; i++)
                {
                    flat[i * 2] = (float)polyline[i].X;
                    flat[i * 2 + 1] = (float)polyline[i].Y;
                }
                result.Add(flat);
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Scales X and Y and drops Z to 0.
        /// </summary>
        private static Point3d ScalePt(Point3f p, double s) => new Point3d(p.X * s, p.Y * s, 0);
    }
}
