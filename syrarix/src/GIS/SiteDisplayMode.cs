/*
 * Keeps a custom Rhino display mode, named by DisplayModeName, present and configured.
 * InitSyrarixDisplayMode first removes the mode with the legacy name, switching any model viewport
 * that uses it back to Shaded. It then finds the custom mode or creates it as a copy of Shaded,
 * and overwrites its display attributes. When Rhino throws AccessViolationException while copying
 * or deleting a mode, the step is retried the next time Rhino goes idle. Two static flags stop the
 * legacy cleanup from repeating or from being queued twice.
 */
using Rhino;
using Rhino.Display;
using System;
using System.Drawing;
using System.Linq;

namespace syrarix.GIS
{
    internal class SiteDisplayMode
    {
        internal const string DisplayModeName = "syrarix Diagram";
        private const string LegacyDisplayModeName = "syrarix View";
        /// <summary>
        /// Set on the first cleanup attempt so later Init calls skip the deletion. It is cleared
        /// only when a retry is queued.
        /// </summary>
        private static bool _legacyCleanupAttempted;
        /// <summary>
        /// True while a retry handler is subscribed to RhinoApp.Idle, so a second failure does not
        /// subscribe it again.
        /// </summary>
        private static bool _legacyCleanupDeferred;

        public static void InitSyrarixDisplayMode()
        {
            DeleteLegacyDisplayMode();
            ApplySyrarixDisplayModeSettings(false);
        }

        /// <summary>
        /// Returns true only when UseAssignedObjectMaterial changes. The other attributes are
        /// written on every call but do not affect the result. Also returns false when the mode
        /// cannot be found or created.
        /// </summary>
        public static bool ApplySyrarixDisplayModeSettings(bool useAssignedObjectMaterials)
        {
            var dm = EnsureSyrarixDisplayMode();
            if (dm == null) return false;

            var attrs = dm.DisplayAttributes;
            // Compared before the assignment further down, because after it the two values always
            // match.
            bool changed = attrs.UseAssignedObjectMaterial != useAssignedObjectMaterials;
            attrs.FillMode = DisplayPipelineAttributes.FrameBufferFillMode.SolidColor;
            attrs.SetFill(Color.FromArgb(145, 145, 145));
            attrs.ViewSpecificAttributes.DrawGrid = false;
            attrs.ViewSpecificAttributes.DrawGridAxes = false;
            attrs.ViewSpecificAttributes.DrawWorldAxes = false;
            attrs.ViewSpecificAttributes.DrawZAxis = false;
            attrs.ShadingEnabled = true;
            attrs.LightingScheme = DisplayPipelineAttributes.LightingSchema.DefaultLighting;
            attrs.AmbientLightingColor = Color.FromArgb(220, 220, 214);
            attrs.CastShadows = false;
            attrs.ShadowIntensity = 0;
            attrs.GroundPlaneUsage = DisplayPipelineAttributes.GroundPlaneUsages.ByDocument;
            attrs.CustomGroundPlaneOn = false;
            attrs.CustomGroundPlaneShadowOnly = false;
            attrs.CustomGroundPlaneAutomaticAltitude = false;
            attrs.UseAssignedObjectMaterial = useAssignedObjectMaterials;
            attrs.ShowSurfaceEdge = false;
            attrs.ShowSurfaceEdges = false;
            attrs.ShowSurfaceNakedEdge = false;
            attrs.SurfaceEdgeThickness = 1;
            attrs.ShowTangentEdges = false;
            attrs.ShowTangentSeams = false;
            attrs.ShowIsoCurves = false;
            attrs.SurfaceIsoShowForFlatFaces = false;
            attrs.SurfaceEdgeColorUsage = DisplayPipelineAttributes.SurfaceEdgeColorUse.AlwaysUseColor;
            attrs.SurfaceEdgeColor = Color.FromArgb(29, 29, 29);
            attrs.ShowMeshEdges = false;
            attrs.ShowMeshNakedEdges = false;
            attrs.ShowMeshNonmanifoldEdges = false;
            attrs.MeshSpecificAttributes.ShowMeshWires = false;
            attrs.MeshSpecificAttributes.ShowMeshVertices = false;
            attrs.MeshEdgeColor = Color.FromArgb(48, 48, 48);
            attrs.MeshEdgeColorReduction = 85;
            attrs.MeshEdgeThickness = 1;
            attrs.ShowSubDEdges = false;
            attrs.ShowSubDCreases = false;
            attrs.ShowSubDBoundary = false;
            attrs.ShowSubDNonmanifoldEdges = false;
            attrs.ShowSubDReflectionPlanePreview = false;
            attrs.ControlPolygonShow = false;
            attrs.ControlPolygonShowPoints = false;
            attrs.ControlPolygonShowSurface = false;
            attrs.ShowCurves = true;
            attrs.CurveThickness = 1;
            attrs.ShowPoints = true;
            attrs.ShowPointClouds = true;
            attrs.ShowText = true;
            attrs.ShowAnnotations = true;
            attrs.ShowClippingPlanes = true;
            attrs.UseSectionStyles = false;
            attrs.ShowClippingFills = false;
            attrs.ShowClipIntersectionSurfaces = false;
            attrs.ShowClippingEdges = false;
            attrs.ShowClipIntersectionEdges = false;
            attrs.ClippingShadeSelectedPlane = false;
            attrs.ClipSelectionHighlight = true;
            // Saves the edited attributes to the display mode so they take effect.
            DisplayModeDescription.UpdateDisplayMode(dm);
            return changed;
        }

        /// <summary>
        /// Reuses a mode that already has the custom name, so repeated calls do not create
        /// duplicates. The source is looked up by the Shaded id, falling back to a mode whose
        /// English name is Shaded.
        /// </summary>
        private static DisplayModeDescription? EnsureSyrarixDisplayMode()
        {
            var existing = DisplayModeDescription.FindByName(DisplayModeName);
            if (existing != null)
                return existing;

            var source = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId)
                ?? DisplayModeDescription.GetDisplayModes().FirstOrDefault(m => m.EnglishName == "Shaded");
            if (source == null)
                return null;

            Guid id;
            try
            {
                id = DisplayModeDescription.CopyDisplayMode(source.Id, DisplayModeName);
            }
            catch (AccessViolationException)
            {
                // Copying failed at this moment, so the whole init is rerun on the next idle
                // event. This call returns null, and the settings are not applied now.
                RhinoApp.Idle += DeferredInit;
                return null;
            }
            if (id == Guid.Empty)
                return null;

            return DisplayModeDescription.GetDisplayMode(id);
        }

        private static void DeferredInit(object? sender, EventArgs e)
        {
            // Unsubscribed first so the handler runs once per subscription, even if the init fails
            // again.
            RhinoApp.Idle -= DeferredInit;
            InitSyrarixDisplayMode();
        }

        private static void DeleteLegacyDisplayMode()
        {
            if (_legacyCleanupAttempted)
                return;
            _legacyCleanupAttempted = true;

            try
            {
                var legacyMode = DisplayModeDescription.FindByName(LegacyDisplayModeName);
                if (legacyMode != null)
                {
                    ReleaseLegacyDisplayModeFromOpenViews(legacyMode);
                    // Viewports are moved off the legacy mode before it is deleted.
                    DisplayModeDescription.DeleteDisplayMode(legacyMode.Id);
                }
            }
            catch (AccessViolationException)
            {
                // Only an access violation schedules a retry. Any other exception is ignored, and
                // because the attempted flag stays set, the deletion is not tried again.
                QueueLegacyDisplayModeCleanup();
            }
            catch (Exception)
            {
            }
        }

        private static void QueueLegacyDisplayModeCleanup()
        {
            if (_legacyCleanupDeferred)
                return;

            _legacyCleanupDeferred = true;
            // The attempted flag is cleared so the deferred call can get past the guard in
            // DeleteLegacyDisplayMode.
            _legacyCleanupAttempted = false;
            RhinoApp.Idle += DeferredLegacyDisplayModeCleanup;
        }

        private static void DeferredLegacyDisplayModeCleanup(object? sender, EventArgs e)
        {
            RhinoApp.Idle -= DeferredLegacyDisplayModeCleanup;
            // Cleared before retrying so that another access violation during this retry can queue
            // a further one.
            _legacyCleanupDeferred = false;
            DeleteLegacyDisplayMode();
        }

        private static void ReleaseLegacyDisplayModeFromOpenViews(DisplayModeDescription legacyMode)
        {
            // Only the active document's model views are checked. With no active document or no
            // Shaded mode nothing is switched, and the deletion still goes ahead.
            var doc = RhinoDoc.ActiveDoc;
            var shadedMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
            if (doc == null || shadedMode == null)
                return;

            var views = doc.Views.GetViewList(ViewTypeFilter.Model);
            foreach (var view in views)
            {
                var viewport = view?.ActiveViewport;
                if (viewport?.DisplayMode?.Id == legacyMode.Id)
                {
                    viewport.DisplayMode = shadedMode;
                }
            }
        }
    }
}
