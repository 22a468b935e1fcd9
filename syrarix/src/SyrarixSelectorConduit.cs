/*
 * Draws syrarix selectors as a viewport overlay: committed selectors from SyrarixData and
 * temporary previews held in a local set. Both the bounding-box pass and the overlay pass visit
 * committed selectors first, then previews, and each pass uses its own set so a selector that
 * appears in both lists is handled once. The conduit is enabled only while the panel is visible
 * and at least one selector of either kind exists. A disposable scope loads the document's active
 * clip planes into OpenGL fixed-function clip planes and disables them again on Dispose, so it
 * belongs in a using block around a draw.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

using syrarix.Data;

namespace syrarix
{
    /// <summary>
    /// Draws the static syrarix viewport proxy overlay from the retained selector stack.
    /// </summary>
    internal class SyrarixSelectorConduit : DisplayConduit
    {
        /// <summary>
        /// Padding scale handed to every selector's GetDisplayBoundingBox call.
        /// </summary>
        private const double SelectorBoundingBoxConduitPaddingScale = 2.0;
        /// <summary>
        /// Because this is a set, tracking the same preview twice stores it once, and a single
        /// untrack removes it.
        /// </summary>
        private readonly HashSet<SyrarixSelector> _previewSelectors = new HashSet<SyrarixSelector>();

        /// <summary>
        /// Tracks a temporary selector geometry preview that is not yet committed to the stack.
        /// </summary>
        internal void TrackPreview(SyrarixSelector selector)
        {
            // A null selector returns before RefreshEnabled, so the enabled state is left
            // untouched.
            if (selector == null) return;

            _previewSelectors.Add(selector);
            RefreshEnabled();
        }

        /// <summary>
        /// Stops tracking a selector geometry preview.
        /// </summary>
        internal void UntrackPreview(SyrarixSelector selector)
        {
            if (selector == null) return;

            _previewSelectors.Remove(selector);
            RefreshEnabled();
        }

        /// <summary>
        /// Enables the conduit when there is a committed or tracked syrarix request to display.
        /// </summary>
        internal void RefreshEnabled()
        {
            // A hidden panel disables the conduit even when selectors exist.
            Enabled = SyrarixData.IsSyrarixPanelVisible && (_previewSelectors.Count > 0 || SyrarixData.ObjectSelectorCount > 0);
        }

        /// <summary>
        /// Clears tracked previews and refreshes conduit enabled state.
        /// </summary>
        internal void Clear()
        {
            _previewSelectors.Clear();
            RefreshEnabled();
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // A new set is created for each pass so that duplicates are detected within this pass
            // only.
            HashSet<SyrarixSelector> included = new HashSet<SyrarixSelector>();

            foreach (SyrarixSelector selector in SyrarixData.ObjectSelectors)
            {
                IncludeSelectorBoundingBox(e, selector, included);
            }

            foreach (SyrarixSelector selector in _previewSelectors)
            {
                IncludeSelectorBoundingBox(e, selector, included);
            }
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            HashSet<SyrarixSelector> drawn = new HashSet<SyrarixSelector>();

            foreach (SyrarixSelector selector in SyrarixData.ObjectSelectors)
            {
                DrawSelector(e, selector, drawn);
            }

            foreach (SyrarixSelector selector in _previewSelectors)
            {
                DrawSelector(e, selector, drawn);
            }
        }

        private static void IncludeSelectorBoundingBox(
            CalculateBoundingBoxEventArgs e,
            SyrarixSelector selector,
            HashSet<SyrarixSelector> included)
        {
            // HashSet.Add returns false for a selector already included, which skips the second
            // visit.
            if (selector == null || !included.Add(selector)) return;

            // Expand the conduit draw box enough for the padded band around the outline.
            BoundingBox bbox = selector.GetDisplayBoundingBox(
                e.Viewport,
                SelectorBoundingBoxConduitPaddingScale);
            // An invalid box is skipped instead of being added to the conduit bounds.
            if (bbox.IsValid)
            {
                e.IncludeBoundingBox(bbox);
            }
        }

        private static void DrawSelector(DrawEventArgs e, SyrarixSelector selector, HashSet<SyrarixSelector> drawn)
        {
            // The same deduplication applies here, so a selector that is both committed and
            // previewed is drawn once.
            if (selector == null || !drawn.Add(selector)) return;

            selector.DrawInConduit(e);
        }
    }

    /// <summary>
    /// Enables OpenGL clip planes for one overlay draw, then restores the fixed-function state.
    /// </summary>
    internal sealed class OpenGLClippingPlaneScope : IDisposable
    {
        /// <summary>
        /// Plane count used when the driver query fails or reports zero or fewer planes.
        /// </summary>
        private const int FallbackMaxClipPlanes = 6;
        /// <summary>
        /// Static scratch buffers shared by every instance, cleared or overwritten before each use.
        /// </summary>
        private static readonly List<DisplayClipPlaneEquation> _clipPlaneScratch = new List<DisplayClipPlaneEquation>(FallbackMaxClipPlanes);
        private static readonly double[] _equationScratch = new double[4];

        /// <summary>
        /// Number of planes enabled, numbered upward from GL_CLIP_PLANE0. Dispose disables exactly
        /// this many.
        /// </summary>
        private int _enabledCount;

        internal OpenGLClippingPlaneScope(DrawEventArgs e)
        {
            RhinoDoc doc = e?.RhinoDoc;
            RhinoViewport viewport = e?.Viewport;
            DisplayPipeline display = e?.Display;
            // Any missing context leaves _enabledCount at zero, so Dispose then does nothing.
            if (doc == null || viewport == null || display == null) return;

            if (!OpenGL.GLWrapper.EnsureClipPlaneSupport()) return;

            int availableClipPlanes = GetMaxClipPlanes();
            if (availableClipPlanes <= 0) return;

            List<DisplayClipPlaneEquation> equations = _clipPlaneScratch;
            equations.Clear();
            // The provider is given availableClipPlanes as a limit on how many planes to return.
            DisplayClipPlaneProvider.GetActiveClipPlanes(doc, viewport, equations, availableClipPlanes);
            if (equations.Count == 0) return;

            double[] equation = _equationScratch;
            // Pushing the modelview matrix lets the camera transform apply only while the planes
            // are loaded. The finally block pops it even if a GL call throws.
            OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_MODELVIEW);
            OpenGL.GLWrapper.glPushMatrix();
            try
            {
                // Rhino stores the plane in the camera frame; OpenGL evaluates the
                // clip equation against model coordinates, so apply the world-to-camera
                // transform while the clip planes are loaded.
                OpenGL.GLWrapper.glLoadMatrixf(display.GetOpenGLWorldToCamera(false));

                for (int i = 0; i < equations.Count; i++)
                {
                    // This guard stops the loop once every available GL plane slot is used.
                    if (_enabledCount >= availableClipPlanes) break;

                    // Slots are consecutive, so the third enabled plane uses GL_CLIP_PLANE0 + 2.
                    uint planeId = OpenGL.GLWrapper.GL_CLIP_PLANE0 + (uint)_enabledCount;
                    DisplayClipPlaneEquation clipEquation = equations[i];
                    // glClipPlane takes the A, B, C and D coefficients as four doubles.
                    equation[0] = clipEquation.X;
                    equation[1] = clipEquation.Y;
                    equation[2] = clipEquation.Z;
                    equation[3] = clipEquation.D;
                    OpenGL.GLWrapper.glClipPlane(planeId, equation);
                    OpenGL.GLWrapper.glEnable(planeId);
                    _enabledCount++;
                }
            }
            finally
            {
                OpenGL.GLWrapper.glPopMatrix();
            }
        }

        public void Dispose()
        {
            // Disables the same consecutive slots the constructor enabled.
            for (int i = 0; i < _enabledCount; i++)
            {
                OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_CLIP_PLANE0 + (uint)i);
            }
        }

        private static int GetMaxClipPlanes()
        {
            // The driver value is used only if the query succeeds and reports a positive count.
            if (OpenGL.GLWrapper.TryGetIntegerv(OpenGL.GLWrapper.GL_MAX_CLIP_PLANES, out int value) && value > 0)
            {
                return value;
            }

            return FallbackMaxClipPlanes;
        }
    }
}
