/*
 * Draws a translucent preview of a mesh, shaded plus wireframe, translated so its origin sits at
 * an anchor point, as a Rhino display conduit. Callers set _mesh and _anchor; the bounding-box and
 * draw overrides read both and do nothing while the Syrarix panel is hidden or either value is
 * missing. Dispose disables the conduit and disposes whichever mesh it holds.
 */
using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using syrarix.Data;

namespace syrarix
{
    /// <summary>
    /// Draws a mesh preview offset to a cursor anchor, and only while the Syrarix panel is
    /// visible. Nothing is drawn until both a mesh and a valid anchor are set.
    /// </summary>
    internal sealed class TreeDragPreviewConduit : DisplayConduit, IDisposable
    {
        private Mesh _mesh;
        private Point3d _anchor = Point3d.Unset;

        /// <summary>
        /// Alpha 94 of 255 plus transparency 0.35 keeps the shaded preview see-through, so model
        /// objects stay visible beneath it.
        /// </summary>
        private static readonly DisplayMaterial PreviewMaterial = new DisplayMaterial(Color.FromArgb(94, 112, 190, 74), 0.35);
        private static readonly Color PreviewWireColor = Color.FromArgb(215, 228, 255, 196);

        internal void SetMesh(Mesh mesh)
        {
            _mesh = mesh;
        }

        internal void SetAnchor(Point3d anchor)
        {
            _anchor = anchor;
        }

        internal void ClearAnchor()
        {
            // Point3d.Unset is invalid, so both the draw and the bounding-box paths skip the
            // preview.
            _anchor = Point3d.Unset;
        }

        internal static void DrawPreview(DisplayPipeline display, Mesh mesh, Point3d anchor)
        {
            if (display == null || mesh == null || !anchor.IsValid)
            {
                return;
            }

            using (new DisplayPipelineClipScope(display, true))
            {
                // The mesh is drawn in its own coordinates shifted by the anchor: with anchor
                // (10,5,0), vertex (1,0,0) appears at (11,5,0).
                display.PushModelTransform(Transform.Translation((Vector3d)anchor));
                try
                {
                    if (display.DrawingSurfaces)
                    {
                        display.DrawMeshShaded(mesh, PreviewMaterial);
                    }

                    // Wires are drawn whether or not surfaces are, so the preview still shows in
                    // wireframe views.
                    display.DrawMeshWires(mesh, PreviewWireColor);
                }
                finally
                {
                    // Popping in finally keeps a drawing error from leaving later objects
                    // translated.
                    display.PopModelTransform();
                }
            }
        }

        public void Dispose()
        {
            // Disabling first stops further draw callbacks before the mesh they read is disposed.
            Enabled = false;
            _mesh?.Dispose();
            _mesh = null;
            _anchor = Point3d.Unset;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                return;
            }

            if (!TryGetPreviewBoundingBox(out var bbox))
            {
                return;
            }

            // Adding the preview box to the scene bounds keeps the preview from being clipped by
            // the view's depth range.
            e.IncludeBoundingBox(bbox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!SyrarixData.IsSyrarixPanelVisible)
            {
                return;
            }

            DrawPreview(e.Display, _mesh, _anchor);
        }

        private bool TryGetPreviewBoundingBox(out BoundingBox bbox)
        {
            bbox = BoundingBox.Empty;
            if (_mesh == null || !_anchor.IsValid)
            {
                return false;
            }

            bbox = _mesh.GetBoundingBox(false);
            if (!bbox.IsValid)
            {
                return false;
            }

            // Uses the same translation as DrawPreview, so the box matches where the mesh is
            // drawn.
            bbox.Transform(Transform.Translation((Vector3d)_anchor));
            return bbox.IsValid;
        }
    }
}
