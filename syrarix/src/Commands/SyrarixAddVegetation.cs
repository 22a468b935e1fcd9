/*
 * Places procedural tree objects in Rhino: single trees clicked in a viewport with a live raycast
 * preview, trees on selected point objects, a batch along a curve, or a batch spread over an area
 * source mesh. Static fields hold the tree settings between runs. Command-line options write to
 * them, and CreateParameters and CreatePointParameters read them. Execute first checks the current
 * selection and otherwise enters the interactive point loop, whose Mode option can switch to the
 * other modes. Every path ends in PlacePointTree or AddBatch, then applies the season override,
 * selects the new objects, refreshes the edit panel and redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using syrarix.Core.Geometry;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.SceneGeneration;
using syrarix.UI;
using syrarix.UI.Core;
using syrarix.Utils;

namespace syrarix.Commands
{
    /// <summary>
    /// All settings live in static fields, so values chosen in one run are kept for the next run in
    /// the same session and are shared by every entry point below.
    /// </summary>
    public class SyrarixAddVegetation : Command
    {
        public override string EnglishName => "syrarixAddVegetation";

        // ── 영속 파라미터 ──────────────────────────────────────────────
        static double _height   = TreeParameters.Default.Height;
        /// <summary>
        /// Height, crown width and spacing are stored in meters and converted to model units only
        /// when parameters are built. Lift is passed on unscaled, with an option range of 0 to 0.7.
        /// </summary>
        static double _crownWidth = TreeParameters.Default.CrownWidth;
        static double _lift     = TreeParameters.Default.Lift;
        /// <summary>
        /// Spacing starts at the preset crown width, and ApplyPresetDefaults resets it the same
        /// way, so line and area batches space trees one crown width apart until the user changes
        /// it.
        /// </summary>
        static double _spacing  = TreeParameters.Default.CrownWidth;
        /// <summary>
        /// Jitter is kept within 0 to 1 by UpdateStickyOptions and is forwarded only for area
        /// batches.
        /// </summary>
        static double _jitter   = 1.0;
        static int    _complexity = TreeParameters.Default.Complexity;
        /// <summary>
        /// Indexes AssetPresetCache.Trees. GetSelectedPreset falls back to the first preset when
        /// this is out of range.
        /// </summary>
        static int    _shapeIndex;
        /// <summary>
        /// Indexes the "Auto", "Summer", "Winter" option list, so the three constants below must
        /// keep that order. Auto builds summer parameters but applies no season override.
        /// </summary>
        static int    _seasonIndex = SeasonAutoIndex;
        private const int SeasonAutoIndex = 0;
        private const int SeasonSummerIndex = 1;
        private const int SeasonWinterIndex = 2;
        /// <summary>
        /// The order matters: ExecutePointDefault maps index 1 to Group, 2 to Line and 3 to Area,
        /// and treats 0 (Single) as staying in the point loop.
        /// </summary>
        private static readonly string[] ModeNames = { "Single", "Group", "Line", "Area" };
        // ─────────────────────────────────────────────────────────────

        private sealed class TreePlacementPreview : IDisposable
        {
            /// <summary>
            /// A click counts as the previewed point only if it projects within 8 pixels of the
            /// last mouse position. The test compares squared distance against 64.
            /// </summary>
            private const double AcceptedPointPixelTolerance = 8.0;

            /// <summary>
            /// Rays are cast against a scene built with vegetation excluded, so the preview lands
            /// on terrain or buildings and not on trees already placed.
            /// </summary>
            private readonly ViewportOptixRaycastScene _raycastScene;
            /// <summary>
            /// True only when no shared scene was passed in. Dispose releases the scene only in
            /// that case, so the caller keeps ownership of a shared scene.
            /// </summary>
            private readonly bool _ownsRaycastScene;
            /// <summary>
            /// Built once at the origin on the world XY plane. Draw then shows it at the current
            /// anchor.
            /// </summary>
            private readonly Mesh _previewMesh;
            /// <summary>
            /// Draw events reuse this last mouse window position to repeat the raycast.
            /// </summary>
            private System.Drawing.Point? _lastWindowPoint;
            private RhinoViewport _lastViewport;
            /// <summary>
            /// Stays Unset until a position is resolved. While it is invalid,
            /// TryGetAnchorForAcceptedPoint reports failure.
            /// </summary>
            private Point3d _anchor = Point3d.Unset;

            public TreePlacementPreview(RhinoDoc doc, TreeParameters parameters, ViewportOptixRaycastScene sharedScene = null)
            {
                _ownsRaycastScene = sharedScene == null;
                _raycastScene = sharedScene ?? ViewportOptixRaycastScene.CreateRenderableScene(doc, excludeVegetation: true);
                // Builds a throwaway element only to get its mesh. The current layer index is used
                // when a document is given, otherwise -1.
                var element = VegetationElement.BuildPoint(parameters, new Plane(Point3d.Origin, Vector3d.ZAxis), doc?.Layers.CurrentLayerIndex ?? -1);
                // If no element can be built, the preview mesh stays null, but the anchor is still
                // tracked.
                if (element == null)
                    return;
                // Prefers the mesh for the active season and otherwise duplicates the element's
                // general mesh.
                _previewMesh = element.TryGetActiveSeasonMesh(out var activeMesh)
                    ? activeMesh
                    : element.MeshGeometry?.DuplicateMesh();
            }

            /// <summary>
            /// A mouse move may fall back to the world point, so the preview keeps following the
            /// cursor over empty space.
            /// </summary>
            public void Update(GetPointMouseEventArgs e)
            {
                if (e == null)
                    return;

                _lastWindowPoint = e.WindowPoint;
                _lastViewport = e.Viewport;
                ResolveAnchor(e.Viewport, _lastWindowPoint, e.Point, allowWorldFallback: true);
            }

            /// <summary>
            /// A left click does not allow the world fallback. A click that misses geometry keeps
            /// the anchor from the last mouse move instead of jumping to the construction plane.
            /// </summary>
            public void UpdateFromClick(GetPointMouseEventArgs e)
            {
                if (e == null)
                    return;

                _lastWindowPoint = e.WindowPoint;
                _lastViewport = e.Viewport;
                ResolveAnchor(e.Viewport, _lastWindowPoint, e.Point, allowWorldFallback: false);
            }

            /// <summary>
            /// Resolves again on every redraw with the draw event's current point, so the anchor
            /// stays correct after the view changes.
            /// </summary>
            public void Draw(GetPointDrawEventArgs e)
            {
                if (e == null)
                    return;

                _lastViewport = e.Viewport;
                ResolveAnchor(e.Viewport, _lastWindowPoint, e.CurrentPoint, allowWorldFallback: true);
                TreeDragPreviewConduit.DrawPreview(e.Display, _previewMesh, _anchor);
            }

            /// <summary>
            /// Example: last mouse position (100,100), accepted point projects to (105,104). That
            /// gives 25+16=41, which is at most 64, so the anchor is returned. A projection at
            /// (106,106) gives 72 and is rejected, and the caller uses gp.Point() instead.
            /// </summary>
            public bool TryGetAnchorForAcceptedPoint(GetPoint gp, out Point3d anchor)
            {
                anchor = Point3d.Unset;
                if (!_anchor.IsValid || _lastWindowPoint == null)
                    return false;

                // Prefers the active viewport of the GetPoint's view and falls back to the
                // viewport seen in the last event.
                var viewport = gp?.View()?.ActiveViewport ?? _lastViewport;
                if (viewport == null)
                    return false;

                var acceptedPoint = gp.Point();
                if (!acceptedPoint.IsValid)
                    return false;

                var clientPoint = viewport.WorldToClient(acceptedPoint);
                if (!clientPoint.IsValid)
                    return false;

                var dx = clientPoint.X - _lastWindowPoint.Value.X;
                var dy = clientPoint.Y - _lastWindowPoint.Value.Y;
                if ((dx * dx) + (dy * dy) > AcceptedPointPixelTolerance * AcceptedPointPixelTolerance)
                    return false;

                anchor = _anchor;
                return true;
            }

            /// <summary>
            /// A shared raycast scene is left for its owner to dispose. The preview mesh is always
            /// owned here.
            /// </summary>
            public void Dispose()
            {
                if (_ownsRaycastScene)
                    _raycastScene?.Dispose();
                _previewMesh?.Dispose();
            }

            /// <summary>
            /// The raycast result wins whenever TryResolvePoint succeeds. A hit always moves the
            /// anchor, and a miss moves it only when fallback is allowed. The plain fallback point
            /// is tried only when the raycast cannot run or fails.
            /// </summary>
            private void ResolveAnchor(RhinoViewport viewport, System.Drawing.Point? windowPoint, Point3d fallbackPoint, bool allowWorldFallback)
            {
                if (_raycastScene != null &&
                    viewport != null &&
                    windowPoint != null &&
                    _raycastScene.TryResolvePoint(viewport, windowPoint, fallbackPoint, out var resolvedPoint, out var hit))
                {
                    if (hit || allowWorldFallback)
                        _anchor = resolvedPoint;
                    // Returning here means a successful miss never reaches the plain fallback
                    // below, even when fallback is allowed.
                    return;
                }

                if (fallbackPoint.IsValid && allowWorldFallback)
                    _anchor = fallbackPoint;
            }
        }

        /// <summary>
        /// The run mode is ignored, so scripted and interactive runs take the same path.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => Execute(doc);

        /// <summary>
        /// A null result from TryRunPreselected means the selection did not decide the mode, so the
        /// interactive point loop runs.
        /// </summary>
        internal static Result Execute(RhinoDoc doc)
        {
            if (doc == null) return Result.Failure;
            Result? preselected = TryRunPreselected(doc);
            if (preselected.HasValue) return preselected.Value;
            return ExecutePointDefault(doc);
        }

        /// <summary>
        /// Line and Area return Cancel when generators are disabled. Single goes through
        /// Execute(doc), so a matching preselection can still redirect it.
        /// </summary>
        internal static Result Execute(RhinoDoc doc, VegetationMode mode)
        {
            if (doc == null) return Result.Failure;
            if (!FeatureFlags.VegetationGeneratorsEnabled &&
                (mode == VegetationMode.Line || mode == VegetationMode.Area))
            {
                RhinoApp.WriteLine("Vegetation line and area creation is disabled in this build.");
                return Result.Cancel;
            }
            return mode switch
            {
                VegetationMode.Line => ExecuteLine(doc),
                VegetationMode.Area => ExecuteArea(doc),
                VegetationMode.Group => PlantTreesAtSelectedPoints(doc),
                _ => Execute(doc)
            };
        }

        // ── Single Point 모드 ─────────────────────────────────────────

        private static Result ExecutePointDefault(RhinoDoc doc)
        {
            // The lambda assigns this variable, but the final argument is read at call time, so
            // the loop always starts with Single selected in the Mode list.
            var modeIndex = 0;
            return ExecutePointPlacement(doc,
                FeatureFlags.VegetationGeneratorsEnabled
                    ? gp =>
                    {
                        // A Single pick maps to null, which tells the placement loop to keep
                        // prompting. Other picks start that mode and their result ends the loop.
                        modeIndex = gp.Option().CurrentListOptionIndex;
                        return modeIndex switch
                        {
                            1 => PlantTreesAtSelectedPoints(doc),
                            2 => ExecuteLine(doc),
                            3 => ExecuteArea(doc),
                            _ => (Result?)null
                        };
                    }
                    : null,
                modeIndex);
        }

        // Point-placement loop. The Mode option is shown only when
        // handleModeOption is given. Each click plants a tree at the previewed
        // anchor; Enter or Escape finishes the command.
        private static Result ExecutePointPlacement(
            RhinoDoc doc,
            Func<GetPoint, Result?> handleModeOption,
            int modeIndex)
        {
            // Rebuilt on each run from the preset cache, so its order matches _shapeIndex and
            // GetSelectedPreset.
            var shapeNames = AssetPresetCache.Trees.Select(t => t.Name).ToArray();
            var seasonNames = new[] { "Auto", "Summer", "Winter" };
            const string optMode   = "Mode";
            const string optShape  = "Shape";
            const string optSeason = "Season";
            const string optHeight = "Height";
            const string optCrown  = "CrownWidth";
            const string optLift   = "Lift";
            const string optComplex= "Complexity";

            var showModeOption = handleModeOption != null;
            // One raycast scene serves every prompt in this run and is disposed when the method
            // returns. The per-prompt previews only borrow it.
            using var previewRaycastScene = ViewportOptixRaycastScene.CreateRenderableScene(doc, excludeVegetation: true);
            while (true)
            {
                // A new GetPoint each pass so the option list shows the latest static values,
                // including preset defaults after a shape change.
                var gp = new GetPoint();
                gp.SetCommandPrompt("Pick tree base point. Press Escape to stop");

                // Option limits are in meters: height 0.5 to 200, crown 0.5 to 100, lift 0 to 0.7,
                // complexity 8 to 512.
                var optHeightVal   = new OptionDouble(_height,   0.5, 200.0);
                var optCrownVal    = new OptionDouble(_crownWidth, 0.5, 100.0);
                var optLiftVal     = new OptionDouble(_lift,     0.0,   0.7);
                var optComplexVal  = new OptionInteger(_complexity, 8, 512);

                int oModeIdx   = showModeOption ? gp.AddOptionList(optMode, ModeNames, modeIndex) : -1;
                int oShapeIdx  = gp.AddOptionList(optShape,  shapeNames,   _shapeIndex);
                int oSeasonIdx = gp.AddOptionList(optSeason, seasonNames,  _seasonIndex);
                gp.AddOptionDouble(optHeight, ref optHeightVal);
                gp.AddOptionDouble(optCrown,  ref optCrownVal);
                gp.AddOptionDouble(optLift,   ref optLiftVal);
                gp.AddOptionInteger(optComplex, ref optComplexVal);
                // The preview is rebuilt every pass so option changes show at once. It uses seed
                // 0, while a placed tree takes its seed from HashPoint of its base point.
                using var placementPreview = new TreePlacementPreview(
                    doc,
                    CreatePointParameters(doc, GetSelectedPreset(), Point3d.Origin, usePositionSeed: false),
                    previewRaycastScene);
                // These handlers are tied to this pass's GetPoint and preview. The using disposes
                // the preview when the pass ends.
                gp.MouseMove += (_, e) => placementPreview.Update(e);
                // Only a left button press updates the anchor with the hit-only rule, before Get
                // returns the click.
                gp.MouseDown += (_, e) =>
                {
                    if (e.LeftButtonDown)
                        placementPreview.UpdateFromClick(e);
                };
                gp.DynamicDraw += (_, e) => placementPreview.Draw(e);
                var result = gp.Get();

                if (result == GetResult.Option)
                {
                    // Shape 변경은 다시 프롬프트
                    int eventOpt = gp.OptionIndex();
                    // A shape change loads the preset's height, crown, lift and spacing and keeps
                    // only the typed complexity. The continue skips UpdatePointStickyOptions,
                    // which would otherwise overwrite the preset values with the old option
                    // values.
                    if (eventOpt == oShapeIdx)
                    {
                        _shapeIndex = gp.Option().CurrentListOptionIndex;
                        ApplyPresetDefaults(GetSelectedPreset());
                        _complexity = optComplexVal.CurrentValue;
                        continue;
                    }
                    // A season pick also falls through to copy the numeric options.
                    if (eventOpt == oSeasonIdx)
                    {
                        _seasonIndex = gp.Option().CurrentListOptionIndex;
                    }
                    UpdatePointStickyOptions(optHeightVal, optCrownVal, optLiftVal, optComplexVal);
                    // The Mode handler either returns a result that ends this loop or null to keep
                    // prompting.
                    if (showModeOption && eventOpt == oModeIdx)
                    {
                var modeResult = handleModeOption?.Invoke(gp);
                        if (modeResult.HasValue) return modeResult.Value;
                    }
                    continue;
                }

                // Enter, Escape or any other result ends the loop. The command then reports
                // Success whether or not a tree was placed.
                if (result != GetResult.Point)
                    break;  // Enter/Escape → 종료

                // 마우스 클릭
                UpdatePointStickyOptions(optHeightVal, optCrownVal, optLiftVal, optComplexVal);

                // Uses the raycast anchor when the accepted point matches the last mouse position.
                // Otherwise it uses the point GetPoint returned, such as one entered away from the
                // cursor.
                var basePt = placementPreview.TryGetAnchorForAcceptedPoint(gp, out var previewAnchor)
                    ? previewAnchor
                    : gp.Point();
                // A failed placement prints a message and the loop goes on prompting.
                Guid id = PlacePointTree(doc, basePt);
                if (id == Guid.Empty)
                {
                    RhinoApp.WriteLine("Failed to place tree.");
                    continue;
                }

                // Only the new tree stays selected, which lets the edit panel refresh show it.
                SelectCreatedVegetation(doc, new[] { id });
                SyrarixPanel.RefreshEditPanelNow();
                doc.Views.Redraw();
                RhinoApp.WriteLine(
                    $"Tree placed. (H={_height:F1}m  Crown={_crownWidth:F1}m  " +
                    $"{shapeNames[_shapeIndex]}  {seasonNames[_seasonIndex]})");
            }
            return Result.Success;
        }

        // ── Line 모드 ─────────────────────────────────────────────────

        private static Result ExecuteLine(RhinoDoc doc)
        {
            // Each option pick in GetVegetationSource saves its value and returns, so the loop
            // prompts again with the updated options until an object is chosen or the prompt is
            // cancelled.
            GetObject go;
            do
            {
                go = GetVegetationSource("Select source curve for tree line", ObjectType.Curve);
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();
            }
            while (go.Result() == GetResult.Option);

            // GetMultiple(1, 1) in GetVegetationSource ensures exactly one object here.
            return AddLineFromObject(doc, go.Object(0));
        }

        // ── Area 모드 ────────────────────────────────────────────────

        private static Result ExecuteArea(RhinoDoc doc)
        {
            // Same option re-prompt loop as the line mode, with the area geometry filter.
            GetObject go;
            do
            {
                go = GetVegetationSource(
                    "Select source surface, brep, mesh, extrusion or subd for tree area",
                    ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.Extrusion | ObjectType.SubD);
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();
            }
            while (go.Result() == GetResult.Option);

            return AddAreaFromObject(doc, go.Object(0));
        }

        // ── Pre-selection / Direct Integration ───────────────────────

        private static Result? TryRunPreselected(RhinoDoc doc)
        {
            // Point-only selections go to group planting. With generators enabled, one curve goes
            // to a line batch and one area-type object to an area batch. Anything else returns
            // null so the interactive loop runs.
            var selected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false).ToArray();
            if (selected.Length == 0)
                return null;

            // Checked before the feature flag, so planting on selected points works even when line
            // and area generators are disabled.
            if (selected.All(obj => obj != null && obj.ObjectType == ObjectType.Point))
                return PlantTreesAtSelectedPoints(doc);

            if (!FeatureFlags.VegetationGeneratorsEnabled)
                return null;

            if (selected.Length != 1)
                return null;

            var rhinoObject = selected[0];
            if (rhinoObject == null)
                return null;

            // A selected vegetation object does not start a new batch on itself. The command falls
            // back to the interactive loop.
            if (rhinoObject is VegetationElement)
                return null;

            if (rhinoObject.Geometry is Curve)
                return AddLineFromObject(doc, new ObjRef(rhinoObject));

            if (IsAreaSource(rhinoObject.ObjectType))
                return AddAreaFromObject(doc, new ObjRef(rhinoObject));

            return null;
        }

        /// <summary>
        /// Bit test on the flags enum: any one matching area type is enough.
        /// </summary>
        private static bool IsAreaSource(ObjectType objectType)
            => (objectType & (ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.Extrusion | ObjectType.SubD)) != 0;

        /// <summary>
        /// Spacing is converted to model units. The seed comes from the source object's id, so the
        /// same curve gives the same random placement again. The values 0.8 and 1.2 are passed
        /// unchanged here and to CreateBatch.
        /// </summary>
        private static Result AddLineFromObject(RhinoDoc doc, ObjRef objRef)
        {
            using var command = VegetationPerformanceLog.Begin("vegetation add line");
            var curve = objRef?.Curve();
            if (curve == null) return Result.Failure;
            // Example: 5 m spacing in a millimeter model gives 5000.
            double spacing = ToDocUnits(doc, _spacing);
            VegetationPerformanceLog.SetMetric("spacingDoc", spacing);
            using (VegetationPerformanceLog.Measure("command: create line placements"))
            {
                var placements = VegetationPlacementFactory.FromCurve(
                    curve,
                    spacing,
                    VegetationPlacementFactory.HashGuid(objRef.ObjectId),
                    0.8,
                    1.2);
                using var batchTiming = VegetationPerformanceLog.Measure("command: add line batch");
                return AddBatch(doc, VegetationPlacementMode.Line, placements, objRef.ObjectId, spacing);
            }
        }

        /// <summary>
        /// Both mesh forms of the source are resolved, but only the regular mesh is required. The
        /// core mesh goes to FromMeshGrid as it is.
        /// </summary>
        private static Result AddAreaFromObject(RhinoDoc doc, ObjRef objRef)
        {
            using var command = VegetationPerformanceLog.Begin("vegetation add area");
            // A null reference gives Guid.Empty and ends with Failure before any mesh work.
            var sourceId = objRef?.ObjectId ?? Guid.Empty;
            if (sourceId == Guid.Empty) return Result.Failure;

            Mesh sourceMesh;
            CoreMesh legacySourceMesh;
            using (VegetationPerformanceLog.Measure("command: resolve effective source mesh"))
            {
                sourceMesh = VegetationElement.GetOrResolvePlacementSourceMesh(sourceId);
                legacySourceMesh = VegetationElement.GetOrResolvePlacementSourceCoreMesh(sourceId);
            }

            if (sourceMesh == null)
            {
                RhinoApp.WriteLine("Could not extract a mesh from the selected area source.");
                return Result.Failure;
            }

            double spacing = ToDocUnits(doc, _spacing);
            VegetationPerformanceLog.SetMetric("spacingDoc", spacing);
            VegetationPerformanceLog.SetMetric("jitter", _jitter);
            VegetationPlacement[] placements;
            using (VegetationPerformanceLog.Measure("command: create area placements"))
            {
                placements = VegetationPlacementFactory.FromMeshGrid(
                    sourceMesh,
                    spacing,
                    VegetationPlacementFactory.HashGuid(sourceId),
                    _jitter,
                    0.8,
                    1.2,
                    legacySourceMesh);
            }

            using var batchTiming = VegetationPerformanceLog.Measure("command: add area batch");
            // Jitter goes with area batches only, and AddBatch forwards it only for Area mode.
            return AddBatch(doc, VegetationPlacementMode.Area, placements, sourceId, spacing, _jitter);
        }

        // ── 공통: 소스 선택 ──────────────────────────────────────────

        private static GetObject GetVegetationSource(string prompt, ObjectType filter)
        {
            // Builds a single prompt and returns after one result. On an option pick it saves the
            // choice into the statics, and the caller loops.
            var shapeNames  = AssetPresetCache.Trees.Select(t => t.Name).ToArray();
            var seasonNames = new[] { "Auto", "Summer", "Winter" };
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = filter;
            go.EnablePreSelect(true, true);
            go.GroupSelect = false;
            go.SubObjectSelect = false;
            // Keeps generated vegetation objects from being picked as a source.
            go.SetCustomGeometryFilter((rhObject, _, _) => rhObject is not VegetationElement);   // 생성된 식재 객체 선택 방지

            var optHeight  = new OptionDouble(_height, 0.5, 200.0);
            var optCrown   = new OptionDouble(_crownWidth, 0.5, 100.0);
            var optLift    = new OptionDouble(_lift, 0.0, 0.7);
            // Spacing (1 to 50 m) and jitter (0 to 1) are offered only in this source prompt, not
            // in the point loop.
            var optSpacing = new OptionDouble(_spacing, 1.0, 50.0);
            var optJitter  = new OptionDouble(_jitter, 0.0, 1.0);
            var optComplex = new OptionInteger(_complexity, 8, 512);
            const string optShape    = "Shape";
            const string optSeason   = "Season";
            const string optHeight_n = "Height";
            const string optCrown_n  = "CrownWidth";
            const string optLift_n   = "Lift";
            const string optSpacing_n= "Spacing";
            const string optJitter_n = "Jitter";
            const string optComp_n   = "Complexity";

            int oShapeIdx = go.AddOptionList(optShape,  shapeNames,  _shapeIndex);
            int oSeasonIdx= go.AddOptionList(optSeason, seasonNames, _seasonIndex);
            go.AddOptionDouble(optHeight_n, ref optHeight);
            go.AddOptionDouble(optCrown_n,  ref optCrown);
            go.AddOptionDouble(optLift_n,   ref optLift);
            go.AddOptionDouble(optSpacing_n,ref optSpacing);
            go.AddOptionDouble(optJitter_n, ref optJitter);
            go.AddOptionInteger(optComp_n,  ref optComplex);
            go.AcceptNothing(false);
            go.AcceptNumber(false, true);
            // Exactly one object: the callers read only Object(0).
            go.GetMultiple(1, 1);

            if (go.Result() == GetResult.Option)
            {
                int evt = go.OptionIndex();
                // As in the point loop, a shape pick loads preset values and keeps only complexity
                // from the options, so the other typed values are not copied.
                if (evt == oShapeIdx)
                {
                    _shapeIndex = go.Option().CurrentListOptionIndex;
                    ApplyPresetDefaults(GetSelectedPreset());
                    _complexity = optComplex.CurrentValue;
                }
                else if (evt == oSeasonIdx)
                {
                    _seasonIndex = go.Option().CurrentListOptionIndex;
                    UpdateStickyOptions(optHeight, optCrown, optLift, optSpacing, optJitter, optComplex);
                }
                else
                {
                    UpdateStickyOptions(optHeight, optCrown, optLift, optSpacing, optJitter, optComplex);
                }
            }

            return go;
        }

        // ── 공통: 배치 생성 ──────────────────────────────────────────

        private static Result AddBatch(
            RhinoDoc doc,
            VegetationPlacementMode mode,
            VegetationPlacement[] placements,
            Guid sourceObjectId,
            double spacingDocUnits,
            double jitter = 0)
        {
            // An empty or null placement list, for example a curve shorter than the spacing or a
            // source with no usable area, fails before any object is made.
            if (placements == null || placements.Length == 0)
            {
                RhinoApp.WriteLine("No vegetation placements were generated.");
                return Result.Failure;
            }

            VegetationPerformanceLog.SetMetric("mode", mode);
            VegetationPerformanceLog.SetMetric("placements", placements.Length);
            Guid id;
            using (VegetationPerformanceLog.Measure("command: create batch object"))
            {
                // All trees in the batch share one parameter set with seed 0. The source id is
                // stored, and jitter is zeroed unless the mode is Area.
                id = VegetationElement.CreateBatch(
                    doc,
                    mode,
                    CreateParameters(doc, GetSelectedPreset()),
                    placements,
                    new[] { sourceObjectId },
                    spacingDocUnits,
                    mode == VegetationPlacementMode.Area ? jitter : 0,
                    0.8,
                    1.2,
                    doc.Layers.CurrentLayerIndex);
            }
            // No season override, selection or redraw happens when the batch object could not be
            // created.
            if (id == Guid.Empty)
                return Result.Failure;

            // Applied after creation because it works on the object found by id in the document.
            using (VegetationPerformanceLog.Measure("command: apply season override"))
                ApplySeasonOverride(doc, id);
            using (VegetationPerformanceLog.Measure("command: select created vegetation"))
                SelectCreatedVegetation(doc, new[] { id });
            using (VegetationPerformanceLog.Measure("command: refresh edit panel"))
                SyrarixPanel.RefreshEditPanelNow();
            using (VegetationPerformanceLog.Measure("command: redraw views"))
                doc.RedrawFast();

            RhinoApp.WriteLine($"{placements.Length} tree{(placements.Length == 1 ? string.Empty : "s")} placed.");
            return Result.Success;
        }

        /// <summary>
        /// All trees created here share one undo record, so one Undo removes the whole group.
        /// Points that fail to place are skipped, and only a run with no successes fails.
        /// </summary>
        internal static Result PlantTreesAtSelectedPoints(RhinoDoc doc)
        {
            var result = GetSelectedPointLocations(out var points);
            if (result != Result.Success)
                return result;

            using var command = VegetationPerformanceLog.Begin("vegetation add selected point trees");
            VegetationPerformanceLog.SetMetric("points", points.Count);
            // The record is ended in finally so it is closed even if a placement throws, and only
            // when BeginUndoRecord returned a nonzero record.
            uint undoRecord;
            using (VegetationPerformanceLog.Measure("command: begin undo record"))
                undoRecord = doc.BeginUndoRecord("Place Trees");
            var count = 0;
            var createdIds = new List<Guid>(points.Count);
            try
            {
                using (VegetationPerformanceLog.Measure("command: create individual point trees"))
                {
                    foreach (var point in points)
                    {
                        var id = PlacePointTree(doc, point);
                        if (id != Guid.Empty)
                        {
                            count++;
                            createdIds.Add(id);
                        }
                    }
                }
            }
            finally
            {
                if (undoRecord != 0)
                {
                    using (VegetationPerformanceLog.Measure("command: end undo record"))
                        doc.EndUndoRecord(undoRecord);
                }
            }

            VegetationPerformanceLog.SetMetric("placed", count);
            if (count == 0)
            {
                RhinoApp.WriteLine("Failed to place trees from the selected points.");
                return Result.Failure;
            }

            // Only the successfully created trees are selected, replacing the selected source
            // points.
            using (VegetationPerformanceLog.Measure("command: select created point trees"))
                SelectCreatedVegetation(doc, createdIds);
            using (VegetationPerformanceLog.Measure("command: refresh edit panel"))
                SyrarixPanel.RefreshEditPanelNow();
            using (VegetationPerformanceLog.Measure("command: redraw views"))
                doc.RedrawFast();
            RhinoApp.WriteLine(count == 1
                ? "Single tree placed from selected point."
                : $"{count} trees placed from selected points.");
            return Result.Success;
        }

        /// <summary>
        /// Pre-selected points are accepted without a new prompt. Any number of points from one up
        /// is allowed. Cancel is kept distinct from other failures, and invalid locations are
        /// dropped, so an all-invalid pick fails.
        /// </summary>
        private static Result GetSelectedPointLocations(out List<Point3d> points)
        {
            points = new List<Point3d>();

            var go = new GetObject();
            go.SetCommandPrompt("Select point objects for tree group placement");
            go.EnablePreSelect(recognizePreselect: true, noUnselectInitially: true);
            go.GeometryFilter = ObjectType.Point;
            go.GroupSelect = false;
            go.SubObjectSelect = false;

            // Minimum one, and 0 as the maximum means no upper limit.
            var result = go.GetMultiple(1, 0);
            if (result == GetResult.Cancel)
                return Result.Cancel;
            if (result != GetResult.Object)
                return Result.Failure;

            for (int i = 0; i < go.ObjectCount; i++)
            {
                var point = go.Object(i)?.Point();
                if (point == null)
                    continue;

                var location = point.Location;
                if (location.IsValid)
                    points.Add(location);
            }

            return points.Count > 0 ? Result.Success : Result.Failure;
        }

        /// <summary>
        /// Entry point for other code that already has a location. It skips the prompt but uses the
        /// same static settings and selection behavior.
        /// </summary>
        internal static Result AddAtPoint(RhinoDoc doc, Point3d origin)
        {
            if (doc == null || !origin.IsValid) return Result.Failure;
            Guid id = PlacePointTree(doc, origin);
            if (id == Guid.Empty) return Result.Failure;

            SelectCreatedVegetation(doc, new[] { id });
            SyrarixPanel.RefreshEditPanelNow();
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Tree added: {id:D}");
            return Result.Success;
        }

        /// <summary>
        /// Seeding from the position gives trees at different points their own variation, while the
        /// same point always gives the same tree. ApplySeasonOverride ignores an empty id, so a
        /// failed creation passes through unchanged.
        /// </summary>
        private static Guid PlacePointTree(RhinoDoc doc, Point3d origin)
        {
            var parameters = CreatePointParameters(doc, GetSelectedPreset(), origin, usePositionSeed: true);
            Guid id;
            using (VegetationPerformanceLog.Measure("command: create point tree"))
                id = VegetationElement.CreatePoint(parameters, origin, doc, doc.Layers.CurrentLayerIndex);
            using (VegetationPerformanceLog.Measure("command: apply point season override"))
                ApplySeasonOverride(doc, id);
            return id;
        }

        /// <summary>
        /// Clears the old selection first so only the new trees stay selected. Empty ids are
        /// skipped.
        /// </summary>
        private static void SelectCreatedVegetation(RhinoDoc doc, IReadOnlyList<Guid> ids)
        {
            if (doc == null || ids == null || ids.Count == 0)
                return;

            doc.Objects.UnselectAll();
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] != Guid.Empty)
                    doc.Objects.Select(ids[i], true, true);
            }
        }

        /// <summary>
        /// Mixes the three coordinate hashes with the multiplier 397. Unchecked lets the products
        /// wrap instead of throwing on overflow. Equal coordinates always give the same seed.
        /// </summary>
        private static int HashPoint(Point3d pt)
            => unchecked(((pt.X.GetHashCode() * 397) ^ pt.Y.GetHashCode()) * 397 ^ pt.Z.GetHashCode());

        // ── 헬퍼 ─────────────────────────────────────────────────────

        private static TreePreset GetSelectedPreset()
            => _shapeIndex >= 0 && _shapeIndex < AssetPresetCache.Trees.Count
               ? AssetPresetCache.Trees[_shapeIndex]
               : AssetPresetCache.Trees[0];

        /// <summary>
        /// A null preset leaves all values as they are. Complexity and jitter are never reset from
        /// a preset.
        /// </summary>
        private static void ApplyPresetDefaults(TreePreset preset)
        {
            if (preset == null) return;
            _height    = preset.Height;
            _crownWidth= preset.CrownWidth;
            _lift      = preset.Lift;
            _spacing   = preset.CrownWidth;
        }

        /// <summary>
        /// Jitter is clamped again to 0 to 1 on top of the option's own range, so the stored value
        /// cannot leave that range.
        /// </summary>
        private static void UpdateStickyOptions(
            OptionDouble optHeight, OptionDouble optCrown, OptionDouble optLift,
            OptionDouble optSpacing, OptionDouble optJitter, OptionInteger optComplex)
        {
            _height    = optHeight.CurrentValue;
            _crownWidth= optCrown.CurrentValue;
            _lift      = optLift.CurrentValue;
            _spacing   = optSpacing.CurrentValue;
            _jitter    = Math.Max(0, Math.Min(1, optJitter.CurrentValue));
            _complexity= optComplex.CurrentValue;
        }

        /// <summary>
        /// Point mode has no spacing or jitter options, so those statics keep their values.
        /// </summary>
        private static void UpdatePointStickyOptions(
            OptionDouble optHeight, OptionDouble optCrown, OptionDouble optLift,
            OptionInteger optComplex)
        {
            _height    = optHeight.CurrentValue;
            _crownWidth= optCrown.CurrentValue;
            _lift      = optLift.CurrentValue;
            _complexity= optComplex.CurrentValue;
        }

        /// <summary>
        /// Example: 12 m height in a centimeter model becomes 1200. Lift is not scaled. An unknown
        /// crown style name becomes Blob. Only the Winter index gives winter parameters, so Auto
        /// builds summer ones.
        /// </summary>
        private static TreeParameters CreateParameters(RhinoDoc doc, TreePreset preset)
        {
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            return new TreeParameters
            {
                Height       = _height    * scale,
                CrownWidth   = _crownWidth * scale,
                Lift         = _lift,
                Bulge        = preset.Bulge,
                Complexity   = _complexity,
                Seed         = 0,
                CrownStyle   = Enum.TryParse<CrownStyle>(preset.CrownStyle, out var cs) ? cs : CrownStyle.Blob,
                Porosity     = preset.Porosity,
                Season       = _seasonIndex == SeasonWinterIndex ? TreeSeason.Winter : TreeSeason.Summer,
            };
        }

        /// <summary>
        /// Same as CreateParameters except the seed, which is HashPoint(origin) for real placements
        /// and 0 for the preview.
        /// </summary>
        private static TreeParameters CreatePointParameters(RhinoDoc doc, TreePreset preset, Point3d origin, bool usePositionSeed)
        {
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            return new TreeParameters
            {
                Height       = _height    * scale,
                CrownWidth   = _crownWidth * scale,
                Lift         = _lift,
                Bulge        = preset.Bulge,
                Complexity   = _complexity,
                Seed         = usePositionSeed ? HashPoint(origin) : 0,
                CrownStyle   = Enum.TryParse<CrownStyle>(preset.CrownStyle, out var cs) ? cs : CrownStyle.Blob,
                Porosity     = preset.Porosity,
                Season       = _seasonIndex == SeasonWinterIndex ? TreeSeason.Winter : TreeSeason.Summer,
            };
        }

        /// <summary>
        /// Scale factor from meters to the document's model units, applied to a length given in
        /// meters.
        /// </summary>
        private static double ToDocUnits(RhinoDoc doc, double meters)
            => meters * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

        /// <summary>
        /// Auto leaves the object's own season handling alone. Summer or Winter stores an override
        /// and switches the displayed season. Ids that do not resolve to a vegetation object are
        /// ignored.
        /// </summary>
        private static void ApplySeasonOverride(RhinoDoc doc, Guid id)
        {
            if (_seasonIndex == SeasonAutoIndex || id == Guid.Empty) return;
            var vegObj = doc.Objects.FindId(id) as VegetationElement;
            if (vegObj == null) return;
            var season = _seasonIndex == SeasonWinterIndex ? TreeSeason.Winter : TreeSeason.Summer;
            VegetationElement.SetSeasonOverride(vegObj, season);
            vegObj.SetActiveSeason(season);
        }
    }
}
