/*
 * Lets assets dragged from the Syrarix panel be dropped into Rhino viewports. Tree presets show a
 * preview mesh anchored at the surface point under the cursor and are placed there on drop.
 * Material presets highlight the object under the cursor and write the material name to that
 * object's user dictionary. SyrarixDropTarget holds per-drag state: the kind, document, asset
 * name, a raycast scene built once per drag, a preview conduit and the highlighted id.
 * BeginAssetDragIfApplicable builds that state and EndAssetDrag tears it down; both drop and leave
 * end the drag. SyrarixMaterialAssignment writes a material name to objects, the selection or the
 * selection's layers under one undo record, skipping objects that already carry that name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using RhinoWindows.Forms;
using syrarix.Core.GIS;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.UI.Core;

namespace syrarix
{
    /// <summary>
    /// RhinoDropTarget that intercepts SyrarixAsset drags from the panel and places the asset in the viewport.
    /// </summary>
    public class SyrarixDropTarget : RhinoDropTarget
    {
        /// <summary>
        /// Category carried by the current drag. None means no drag state is set up, and
        /// UpdateDragFeedback then does nothing.
        /// </summary>
        private enum AssetDragKind
        {
            None,
            Tree,
            Material,
        }

        /// <summary>
        /// Minimum gap between feedback refreshes during OnDragOver, so 33 ms caps raycasts and
        /// redraws at about 30 per second.
        /// </summary>
        private const long HoverThrottleMs = 33;

        /// <summary>
        /// These per-drag fields are set together by BeginAssetDragIfApplicable and cleared
        /// together by EndAssetDrag.
        /// </summary>
        private AssetDragKind _dragKind;
        private RhinoDoc _dragDoc;
        private string _dragAssetName;
        /// <summary>
        /// The view that last received a feedback redraw. When the cursor moves to another view,
        /// this one is redrawn too so its stale preview or highlight goes away.
        /// </summary>
        private Rhino.Display.RhinoView _lastFeedbackView;
        /// <summary>
        /// Raycast scene built once per drag and reused by hover and drop. This class owns it and
        /// disposes it in EndAssetDrag.
        /// </summary>
        private ViewportOptixRaycastScene _dragRaycastScene;
        private TreeDragPreviewConduit _treePreviewConduit;
        /// <summary>
        /// Object currently highlighted by this class; Guid.Empty means none.
        /// </summary>
        private Guid _lastHoveredId = Guid.Empty;
        /// <summary>
        /// Reset while no drag is active and restarted when a drag begins, so the first OnDragOver
        /// refresh comes at least 33 ms after setup.
        /// </summary>
        private readonly Stopwatch _hoverThrottle = new();

        public SyrarixDropTarget()
        {
            Enable = true;
            AllowDropOnRhinoView = true;
            DeselectAllOnDrag = true;
        }

        protected override bool SupportDataObject(DataObject data)
        {
            // Only drags carrying a "SyrarixAsset" entry are accepted, and only while the panel is
            // visible.
            return SyrarixData.IsSyrarixPanelVisible && data.GetData("SyrarixAsset") != null;
        }

        protected override DragDropEffects OnDragEnter(
            System.Windows.Forms.IWin32Window window,
            DataObject dataObject,
            Keys keyState,
            System.Drawing.Point point)
        {
            // State is set up before feedback so the very first frame can already show the preview
            // or highlight.
            BeginAssetDragIfApplicable(dataObject);
            UpdateDragFeedback(window, point);
            return base.OnDragEnter(window, dataObject, keyState, point);
        }

        protected override DragDropEffects OnDragOver(
            System.Windows.Forms.IWin32Window window,
            DataObject dataObject,
            Keys keyState,
            System.Drawing.Point point)
        {
            // Called on every drag-over because it returns early when the same asset and document
            // are already set up. It rebuilds the state only if any of them changed.
            BeginAssetDragIfApplicable(dataObject);
            if (_hoverThrottle.ElapsedMilliseconds >= HoverThrottleMs)
            {
                UpdateDragFeedback(window, point);
                _hoverThrottle.Restart();
            }
            return base.OnDragOver(window, dataObject, keyState, point);
        }

        protected override void OnDragLeave(System.Windows.Forms.IWin32Window pWnd)
        {
            EndAssetDrag();
            base.OnDragLeave(pWnd);
        }

        protected override bool OnDropOnRhinoView(RhinoView rhinoView, DataObject dataObject,
            DragDropEffects dropEffect, System.Drawing.Point point)
        {
            // The base result is ignored; placement below decides the return value.
            base.OnDropOnRhinoView(rhinoView, dataObject, dropEffect, point);

            // Makes sure the drop can reuse the drag's raycast scene. The finally block tears
            // everything down whatever the outcome.
            BeginAssetDragIfApplicable(dataObject);
            try
            {
                var assetName = dataObject.GetData("AssetName") as string;
                var category = dataObject.GetData("AssetCategory") as string;
                if (string.IsNullOrEmpty(assetName) || string.IsNullOrEmpty(category))
                    return false;

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null || rhinoView == null)
                    return false;

                // The incoming point is replaced by the current cursor position, converted to
                // client coordinates of the active viewport.
                point = rhinoView.ActiveViewport.ScreenToClient(System.Windows.Forms.Cursor.Position);

                switch (ToDragKind(category))
                {
                    case AssetDragKind.Tree:
                        if (!TryResolveDropPoint(rhinoView, point, out var dropPoint))
                            return false;

                        PlaceTree(doc, assetName, dropPoint);
                        return true;
                    case AssetDragKind.Material:
                        {
                            // A material drop returns true even when nothing is under the cursor,
                            // so the drop is consumed and only a message is printed.
                            var target = PickMaterialTarget(doc, rhinoView, point);
                            if (target != null)
                            {
                                SyrarixMaterialAssignment.Apply(doc, new[] { target }, assetName);
                                // Falls back to the object id when the object has no name.
                                RhinoApp.WriteLine($"Material '{assetName}' applied to {target.Name ?? target.Id.ToString()}");
                            }
                            else
                                RhinoApp.WriteLine("No object found under cursor for material assignment.");

                            return true;
                        }
                    default:
                        return false;
                }
            }
            finally
            {
                EndAssetDrag();
            }
        }

        /// <summary>
        /// Sets up drag state only for a visible panel, a recognised category, a non-empty asset
        /// name and an open document; otherwise any existing state is left as it is.
        /// </summary>
        private void BeginAssetDragIfApplicable(DataObject dataObject)
        {
            if (!SyrarixData.IsSyrarixPanelVisible)
                return;

            if (dataObject.GetData("SyrarixAsset") == null)
                return;

            var assetName = dataObject.GetData("AssetName") as string;
            var dragKind = ToDragKind(dataObject.GetData("AssetCategory") as string);
            if (dragKind == AssetDragKind.None || string.IsNullOrEmpty(assetName))
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            // With the same kind, document and asset, and a live scene, nothing is rebuilt. This
            // keeps DragOver from rebuilding the scene on every tick.
            if (_dragKind == dragKind && ReferenceEquals(_dragDoc, doc) && _dragAssetName == assetName && _dragRaycastScene != null)
                return;

            // Old state is torn down first, so a previous conduit and scene are disposed and any
            // highlight is cleared before the new ones are created.
            EndAssetDrag();
            _dragKind = dragKind;
            _dragDoc = doc;
            _dragAssetName = assetName;
            _dragRaycastScene = ViewportOptixRaycastScene.CreateRenderableScene(doc, false);

            if (dragKind == AssetDragKind.Tree)
                BeginTreePreview(doc, assetName);

            _hoverThrottle.Restart();
        }

        /// <summary>
        /// The conduit is created only when a preview mesh could be built. Without it a tree drag
        /// shows no preview, but the drop still resolves a point through the raycast scene.
        /// </summary>
        private void BeginTreePreview(RhinoDoc doc, string treeName)
        {
            var mesh = BuildTreePreviewMesh(doc, treeName);
            if (mesh == null)
                return;

            _treePreviewConduit = new TreeDragPreviewConduit();
            _treePreviewConduit.SetMesh(mesh);
            _treePreviewConduit.Enabled = true;
        }

        /// <summary>
        /// RhinoViewFromDragPoint maps the screen point into viewPoint. A point outside any Rhino
        /// view clears all feedback.
        /// </summary>
        private void UpdateDragFeedback(System.Windows.Forms.IWin32Window window, System.Drawing.Point screenPoint)
        {
            if (_dragKind == AssetDragKind.None || _dragDoc == null)
                return;

            System.Drawing.Point viewPoint = default;
            var rhinoView = RhinoViewFromDragPoint(window, screenPoint, ref viewPoint);
            if (rhinoView == null)
            {
                ClearCurrentFeedback();
                return;
            }

            if (_dragKind == AssetDragKind.Material)
            {
                UpdateMaterialHover(rhinoView, viewPoint);
                return;
            }

            if (_dragKind == AssetDragKind.Tree)
                UpdateTreePreview(rhinoView, viewPoint);
        }

        private void UpdateTreePreview(RhinoView view, System.Drawing.Point viewPoint)
        {
            if (_treePreviewConduit == null || _dragRaycastScene == null)
                return;

            // On a miss the anchor is dropped rather than left at the last hit, and the view is
            // still redrawn.
            if (!_dragRaycastScene.TryResolvePoint(view.ActiveViewport, viewPoint, Point3d.Unset, out var dropPoint, out _))
            {
                _treePreviewConduit.ClearAnchor();
                RedrawFeedbackViews(view);
                return;
            }

            _treePreviewConduit.SetAnchor(dropPoint);
            RedrawFeedbackViews(view);
        }

        private void UpdateMaterialHover(RhinoView view, System.Drawing.Point viewPoint)
        {
            if (_dragDoc == null || _dragRaycastScene == null)
                return;

            var target = PickMaterialTarget(_dragDoc, view, viewPoint);
            SetHoveredObject(target?.Id ?? Guid.Empty, view);
        }

        /// <summary>
        /// Uses the drag scene when one exists; otherwise a temporary scene is built for this
        /// single query and disposed at the end of the method.
        /// </summary>
        private bool TryResolveDropPoint(RhinoView view, System.Drawing.Point viewPoint, out Point3d point)
        {
            point = Point3d.Unset;
            if (view == null)
                return false;

            if (_dragRaycastScene != null)
                return _dragRaycastScene.TryResolvePoint(view.ActiveViewport, viewPoint, Point3d.Unset, out point, out _);

            using var fallbackScene = ViewportOptixRaycastScene.CreateRenderableScene(RhinoDoc.ActiveDoc, false);
            return fallbackScene.TryResolvePoint(view.ActiveViewport, viewPoint, Point3d.Unset, out point, out _);
        }

        /// <summary>
        /// Same pattern as TryResolveDropPoint: the cached drag scene is preferred, and otherwise a
        /// throwaway scene is built.
        /// </summary>
        private RhinoObject PickMaterialTarget(RhinoDoc doc, RhinoView view, System.Drawing.Point viewPoint)
        {
            if (doc == null || view == null)
                return null;

            if (_dragRaycastScene != null)
                return PickMaterialTarget(doc, _dragRaycastScene, view, viewPoint);

            using var scene = ViewportOptixRaycastScene.CreateRenderableScene(doc, false);
            return PickMaterialTarget(doc, scene, view, viewPoint);
        }

        private static RhinoObject PickMaterialTarget(RhinoDoc doc, ViewportOptixRaycastScene scene, RhinoView view, System.Drawing.Point viewPoint)
        {
            if (scene == null)
                return null;

            // Returns null on a miss, and also when the hit's ObjectId is no longer in the
            // document.
            if (!scene.TryHitScene(view.ActiveViewport, viewPoint, out var hit))
                return null;

            return doc.Objects.FindId(hit.ObjectId);
        }

        /// <summary>
        /// Acts only when the id changes, so hovering over the same object causes no redraw. The
        /// old object is unhighlighted before the new one is highlighted, keeping at most one
        /// highlight from this class.
        /// </summary>
        private void SetHoveredObject(Guid newId, RhinoView view)
        {
            if (newId == _lastHoveredId)
                return;

            if (_lastHoveredId != Guid.Empty)
                _dragDoc?.Objects.FindId(_lastHoveredId)?.Highlight(false);

            if (newId != Guid.Empty)
                _dragDoc?.Objects.FindId(newId)?.Highlight(true);

            _lastHoveredId = newId;
            RedrawFeedbackViews(view);
        }

        /// <summary>
        /// Used when the cursor leaves all views and during teardown. Passing null redraws the last
        /// feedback view instead of a new one.
        /// </summary>
        private void ClearCurrentFeedback()
        {
            if (_lastHoveredId != Guid.Empty)
            {
                _dragDoc?.Objects.FindId(_lastHoveredId)?.Highlight(false);
                _lastHoveredId = Guid.Empty;
            }

            _treePreviewConduit?.ClearAnchor();
            RedrawFeedbackViews(null);
        }

        /// <summary>
        /// Feedback is cleared while _dragDoc is still set, since unhighlighting needs it to find
        /// the object. Only after that are the conduit and scene disposed and the fields nulled.
        /// </summary>
        private void EndAssetDrag()
        {
            ClearCurrentFeedback();

            _treePreviewConduit?.Dispose();
            _treePreviewConduit = null;

            _dragRaycastScene?.Dispose();
            _dragRaycastScene = null;

            _dragKind = AssetDragKind.None;
            _dragAssetName = null;
            _dragDoc = null;
            _lastFeedbackView = null;
            _hoverThrottle.Reset();
        }

        /// <summary>
        /// Lets other code in the assembly abort a drag with the same teardown as leave or drop.
        /// </summary>
        internal void CancelActiveDrag()
        {
            EndAssetDrag();
        }

        /// <summary>
        /// Example: last view A, new view B; A is redrawn to clear it, B is stored and redrawn.
        /// With null, A stays remembered and is redrawn.
        /// </summary>
        private void RedrawFeedbackViews(RhinoView view)
        {
            if (_lastFeedbackView != null && !ReferenceEquals(_lastFeedbackView, view))
                _lastFeedbackView.Redraw();

            _lastFeedbackView = view ?? _lastFeedbackView;
            var redrawView = view ?? _lastFeedbackView;
            redrawView?.Redraw();
        }

        /// <summary>
        /// Category strings are matched exactly. Anything other than "OBJECTS" or "MATERIALS" gives
        /// None, and such drops return false.
        /// </summary>
        private static AssetDragKind ToDragKind(string category)
        {
            return category switch
            {
                "OBJECTS" => AssetDragKind.Tree,
                "MATERIALS" => AssetDragKind.Material,
                _ => AssetDragKind.None,
            };
        }

        /// <summary>
        /// The preview is built at the origin on a world-Z plane with seed 0, so a given tree name
        /// gives the same preview shape on every drag, and the conduit anchors it.
        /// </summary>
        private static Mesh BuildTreePreviewMesh(RhinoDoc doc, string treeName)
        {
            var preview = VegetationElement.BuildPoint(
                CreateTreeParameters(doc, treeName, Point3d.Origin, false),
                new Plane(Point3d.Origin, Vector3d.ZAxis),
                doc?.Layers.CurrentLayerIndex ?? -1);
            if (preview == null)
                return null;

            // Prefers the active season mesh and otherwise duplicates the element's mesh. The
            // result may be null, in which case no preview is shown.
            return preview.TryGetActiveSeasonMesh(out var activeMesh)
                ? activeMesh
                : preview.MeshGeometry?.DuplicateMesh();
        }

        /// <summary>
        /// Creation is wrapped in an undo record. The seed comes from the origin, so trees placed
        /// at different points get different seeds. Redraw and message happen only when creation
        /// returns a non-empty id.
        /// </summary>
        private static void PlaceTree(RhinoDoc doc, string treeName, Point3d origin)
        {
            var options = CreateTreeParameters(doc, treeName, origin, true);

            var undoRecord = doc.BeginUndoRecord("Place Tree");
            var created = VegetationElement.CreatePoint(options, origin, doc, doc.Layers.CurrentLayerIndex);
            doc.EndUndoRecord(undoRecord);

            if (created != Guid.Empty)
            {
                doc.Views.Redraw();
                RhinoApp.WriteLine($"Tree placed: {treeName}");
            }
        }

        private static TreeParameters CreateTreeParameters(RhinoDoc doc, string treeName, Point3d origin, bool usePositionSeed)
        {
            // An unknown tree name falls back to the first preset in the cache.
            var preset = AssetPresetCache.Trees.FirstOrDefault(t => t.Name == treeName)
                         ?? AssetPresetCache.Trees[0];

            // Preset dimensions are in meters; convert to document units when needed.
            var sourceUnit = UnitSystem.Meters;
            var targetUnit = doc?.ModelUnitSystem ?? sourceUnit;
            // Example: for a millimetre document the scale is 1000, so a 12 m preset height
            // becomes 12000. Only Height and CrownWidth are scaled; Lift, Bulge and Porosity are
            // copied unchanged.
            var scale = RhinoMath.UnitScale(sourceUnit, targetUnit);

            // An unparsable CrownStyle string falls back to Blob, and Complexity always takes the
            // default value.
            return new TreeParameters
            {
                Height = preset.Height * scale,
                CrownWidth = preset.CrownWidth * scale,
                Lift = preset.Lift,
                Bulge = preset.Bulge,
                Complexity = TreeParameters.Default.Complexity,
                Seed = usePositionSeed ? HashPoint(origin) : 0,
                CrownStyle = Enum.TryParse(preset.CrownStyle, out CrownStyle crownStyle) ? crownStyle : CrownStyle.Blob,
                Porosity = preset.Porosity,
                Season = SeasonResolver.DeriveActiveSeason()
            };
        }

        private static int HashPoint(Point3d pt)
        {
            // Combines the three coordinate hash codes with the usual 397 multiplier, so equal
            // points give equal seeds.
            return (pt.X.GetHashCode() * 397 ^ pt.Y.GetHashCode()) * 397 ^ pt.Z.GetHashCode();
        }
    }

    internal static class SyrarixMaterialAssignment
    {
        /// <summary>
        /// Returns on the first selected object without enumerating the rest.
        /// </summary>
        public static bool HasSelection(RhinoDoc doc)
        {
            if (doc == null)
                return false;

            foreach (var _ in doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false))
                return true;

            return false;
        }

        /// <summary>
        /// Returns how many objects actually changed; objects that already carry this material are
        /// not counted.
        /// </summary>
        public static int ApplyToSelection(RhinoDoc doc, string materialName)
        {
            if (doc == null)
                return 0;

            return Apply(doc, doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false), materialName);
        }

        /// <summary>
        /// Collects the distinct layer indices of the selection, then applies the material to every
        /// object on those layers, selected or not.
        /// </summary>
        public static int ApplyToLayersOfSelection(RhinoDoc doc, string materialName)
        {
            if (doc == null)
                return 0;

            var layers = new HashSet<int>();
            foreach (var obj in doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false))
                layers.Add(obj.Attributes.LayerIndex);

            if (layers.Count == 0)
                return 0;

            return Apply(doc, CollectLayerObjects(doc, layers), materialName);
        }

        /// <summary>
        /// Null, deleted and already-assigned objects are filtered out first. When nothing is left
        /// it returns 0 without opening an undo record.
        /// </summary>
        public static int Apply(RhinoDoc doc, IEnumerable<RhinoObject> objects, string materialName)
        {
            if (doc == null || objects == null || string.IsNullOrEmpty(materialName))
                return 0;

            var targets = new List<RhinoObject>();
            foreach (var obj in objects)
            {
                if (obj == null || obj.IsDeleted || HasMaterial(obj, materialName))
                    continue;

                targets.Add(obj);
            }

            if (targets.Count == 0)
                return 0;

            var changedIds = new List<Guid>(targets.Count);
            var undoRecord = doc.BeginUndoRecord("Apply Syrarix Material");
            try
            {
                // The batch is disposed when the try block exits, which is before the undo record
                // is closed.
                using var batch = SyrarixData.ObjectEventManager.BeginBatch();
                foreach (var obj in targets)
                {
                    obj.Attributes.UserDictionary.Set("SyrarixMaterial", materialName);
                    obj.CommitChanges();
                    changedIds.Add(obj.Id);
                }

                // Change notification goes out inside the undo record, and the pending refresh is
                // flushed only after the record closes.
                SyrarixData.AnalysisManagerCollection?.NotifyOpticalPropertiesChanged(changedIds);
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }

            SyrarixData.AnalysisManagerCollection?.FlushPendingOpticalPropertiesRefresh();
            doc.Views.Redraw();
            return changedIds.Count;
        }

        /// <summary>
        /// Skips out-of-range layer indices. The seen set ensures an object is added once even if
        /// it is listed under more than one layer.
        /// </summary>
        private static List<RhinoObject> CollectLayerObjects(RhinoDoc doc, HashSet<int> layers)
        {
            var objects = new List<RhinoObject>();
            var seen = new HashSet<Guid>();
            foreach (var layerIndex in layers)
            {
                if (layerIndex < 0 || layerIndex >= doc.Layers.Count)
                    continue;

                var layer = doc.Layers[layerIndex];
                if (layer == null)
                    continue;

                var layerObjects = doc.Objects.FindByLayer(layer);
                if (layerObjects == null)
                    continue;

                foreach (var obj in layerObjects)
                {
                    if (obj == null || obj.IsDeleted || !seen.Add(obj.Id))
                        continue;

                    objects.Add(obj);
                }
            }

            return objects;
        }

        private static bool HasMaterial(RhinoObject obj, string materialName)
        {
            var userDictionary = obj.Attributes?.UserDictionary;
            if (userDictionary == null || !userDictionary.ContainsKey("SyrarixMaterial"))
                return false;

            // The comparison is ordinal and case-sensitive, so "Oak" does not match "oak" and the
            // material would be rewritten.
            return string.Equals(
                userDictionary.GetString("SyrarixMaterial"),
                materialName,
                StringComparison.Ordinal);
        }
    }
}
