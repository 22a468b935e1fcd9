using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace syrarix
{
    /// <summary>
    /// Builds viewport handle geometry for analysis meshes, sized from the viewport's
    /// world-to-screen scale so arrows keep a constant on-screen size.
    /// </summary>
    internal static class RuntimeAnalysisMeshHandleGeometry
    {
        /// <summary>
        /// On-screen arrow size in pixels; hover callers scale it down by a factor clamped to
        /// [0.001, 1].
        /// </summary>
        private const double DesiredPixelSize = 24.0;
        private const double ArrowReferenceGapMultiplier = 1.0;
        /// <summary>
        /// Ten degrees in radians, used as a plain multiplier on the bounds' projected length
        /// rather than as an angle.
        /// </summary>
        private const double SelectorSideHoverHalfAngle = 10.0 * Math.PI / 180.0;
        private const double AnalysisReferenceLineLengthScale = 0.5;
        private const double MinimumWorldSize = 0.000001;

        internal static Mesh[] CreateSelectedHandleMeshes(RuntimeAnalysisMeshHandleInfo info, RhinoViewport viewport)
        {
            if (!TryGetAxisAndSize(info, viewport, info.Center, out Vector3d axis, out double size))
                return Array.Empty<Mesh>();

            double extent = info.HalfExtentAlongAxis + size * ArrowReferenceGapMultiplier;
            Vector3d rayDirection = IsPositiveSideFacingCamera(axis, viewport) ? axis : -axis;
            Point3d tail = info.Center + rayDirection * extent;

            return new[]
            {
                CreateArrowMesh(tail, rayDirection, size, viewport)
            };
        }

        internal static Mesh[] CreateHoverHandleMeshes(
            RuntimeAnalysisMeshHandleInfo info,
            RhinoViewport viewport,
            Point3d hitPoint,
            double sizeScale = 1.0)
        {
            if (!hitPoint.IsValid || !TryGetAxisAndSize(info, viewport, hitPoint, out Vector3d axis, out double size))
                return Array.Empty<Mesh>();

            // Clamped so a caller can only shrink the hover arrow, never grow it past the
            // selected-handle size or flip it with a negative scale.
            size *= Math.Max(0.001, Math.Min(1.0, sizeScale));
            double extent = size * ArrowReferenceGapMultiplier;
            Vector3d rayDirection = IsPositiveSideFacingCamera(axis, viewport) ? axis : -axis;
            Point3d tail = hitPoint + rayDirection * extent;

            return new[]
            {
                CreateArrowMesh(tail, rayDirection, size, viewport)
            };
        }

        /// <summary>
        /// Repeats the hover arrow placement without building a mesh, so a label can sit at the
        /// same base the arrow uses.
        /// </summary>
        internal static bool TryGetHoverArrowLabelAnchor(
            RuntimeAnalysisMeshHandleInfo info,
            RhinoViewport viewport,
            Point3d hitPoint,
            double sizeScale,
            out Point3d arrowBase,
            out double arrowPixelSize)
        {
            arrowBase = Point3d.Unset;
            arrowPixelSize = 0.0;
            if (!hitPoint.IsValid || !TryGetAxisAndSize(info, viewport, hitPoint, out Vector3d axis, out double size))
                return false;

            double scale = Math.Max(0.001, Math.Min(1.0, sizeScale));
            size *= scale;
            double extent = size * ArrowReferenceGapMultiplier;
            Vector3d rayDirection = IsPositiveSideFacingCamera(axis, viewport) ? axis : -axis;
            arrowBase = hitPoint + rayDirection * extent;
            // Pixel size follows the same clamped scale, e.g. sizeScale 0.5 gives 12 px.
            arrowPixelSize = DesiredPixelSize * scale;
            return true;
        }

        internal static bool TryCreateHoverConnector(
            RuntimeAnalysisMeshHandleInfo info,
            RhinoViewport viewport,
            Point3d hitPoint,
            float progress,
            out Line connector)
        {
            connector = Line.Unset;
            if (!hitPoint.IsValid || !TryGetAxisAndSize(info, viewport, hitPoint, out Vector3d axis, out double size))
                return false;

            // Progress animates the connector length; at or near zero there is nothing to draw, so
            // no line is returned.
            progress = Math.Max(0.0f, Math.Min(1.0f, progress));
            if (progress <= 0.001f)
                return false;

            if (!TryGetSurfaceTangent(axis, viewport, out Vector3d tangent))
                return false;

            double halfLength = GetSelectorLikeReferenceHalfLength(info.Bounds, tangent, size) * progress;
            connector = new Line(hitPoint - tangent * halfLength, hitPoint + tangent * halfLength);
            // Very short lines are rejected so a collapsed connector is not drawn as a point.
            const double minimumLength = 2.3283064365386963E-10;
            return connector.IsValid && connector.Length > minimumLength;
        }

        /// <summary>
        /// Chooses a direction lying in the surface for the connector; each fallback is tried when
        /// the previous cross product is degenerate.
        /// </summary>
        private static bool TryGetSurfaceTangent(Vector3d normal, RhinoViewport viewport, out Vector3d tangent)
        {
            tangent = Vector3d.Unset;
            if (!normal.Unitize())
                return false;

            // For walls a horizontal tangent reads better; for near-horizontal normals the
            // camera-based tangent keeps the line across the view.
            if (IsVerticalSurfaceNormal(normal))
            {
                tangent = Vector3d.CrossProduct(Vector3d.ZAxis, normal);
                if (tangent.Unitize())
                    return true;
            }

            Vector3d cameraDirection = viewport?.CameraDirection ?? Vector3d.ZAxis;
            if (cameraDirection.Unitize())
            {
                tangent = Vector3d.CrossProduct(normal, cameraDirection);
                if (tangent.Unitize())
                    return true;
            }

            tangent = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
            if (tangent.Unitize())
                return true;

            tangent = Vector3d.CrossProduct(normal, Vector3d.XAxis);
            if (tangent.Unitize())
                return true;

            tangent = Vector3d.CrossProduct(normal, Vector3d.YAxis);
            return tangent.Unitize();
        }

        private static bool IsVerticalSurfaceNormal(Vector3d axis)
        {
            // The 0.92 cosine threshold is about 23 degrees from the Z axis; normals tilted
            // further than that count as vertical surfaces.
            return axis.IsValid && Math.Abs(axis * Vector3d.ZAxis) < 0.92;
        }

        /// <summary>
        /// Half-length is driven by the bounds' extent along the tangent, with a floor of 1.5
        /// handle sizes before the final halving.
        /// </summary>
        private static double GetSelectorLikeReferenceHalfLength(BoundingBox bounds, Vector3d tangent, double size)
        {
            if (!bounds.IsValid || !tangent.Unitize())
                return size * 1.5;

            double minProjection = double.PositiveInfinity;
            double maxProjection = double.NegativeInfinity;
            foreach (Point3d corner in bounds.GetCorners())
            {
                // Dot product of the corner with the tangent; the min/max spread gives the box
                // extent along that direction.
                double projection = corner.X * tangent.X + corner.Y * tangent.Y + corner.Z * tangent.Z;
                minProjection = Math.Min(minProjection, projection);
                maxProjection = Math.Max(maxProjection, projection);
            }

            if (!RhinoMath.IsValidDouble(minProjection)
                || !RhinoMath.IsValidDouble(maxProjection)
                || maxProjection <= minProjection)
            {
                return size * 1.5;
            }

            double bboxLength = maxProjection - minProjection;
            double selectorLength = bboxLength * SelectorSideHoverHalfAngle;
            // The scale is applied twice, e.g. an extent of 10 gives 10*0.1745*0.5 = 0.87, then
            // max with 1.5*size, then halved again.
            return Math.Max(selectorLength * AnalysisReferenceLineLengthScale, size * 1.5) * AnalysisReferenceLineLengthScale;
        }

        private static bool IsPositiveSideFacingCamera(Vector3d axis, RhinoViewport viewport)
        {
            // With no viewport the fallback makes the positive side count as facing the camera.
            Vector3d cameraDirection = viewport?.CameraDirection ?? -axis;
            if (!cameraDirection.Unitize())
                return true;

            // Camera direction points into the scene, so a non-positive dot means the axis points
            // back toward the viewer.
            return axis * cameraDirection <= 0.0;
        }

        private static bool TryGetAxisAndSize(
            RuntimeAnalysisMeshHandleInfo info,
            RhinoViewport viewport,
            Point3d referencePoint,
            out Vector3d axis,
            out double size)
        {
            axis = info.Axis;
            size = 0.0;
            if (!info.Bounds.IsValid || !axis.IsValid || !axis.Unitize())
                return false;

            // The size is measured where the handle is drawn, since perspective scale differs
            // across the mesh.
            Point3d sizePoint = referencePoint.IsValid
                ? referencePoint
                : info.Center.IsValid ? info.Center : info.Bounds.Center;
            size = GetWorldHandleSize(viewport, sizePoint, info.Bounds, DesiredPixelSize);
            // Returning false when size is tiny stops callers from building degenerate meshes.
            return size > MinimumWorldSize;
        }

        private static double GetWorldHandleSize(RhinoViewport viewport, Point3d center, BoundingBox bounds, double desiredPixelSize)
        {
            if (viewport != null)
            {
                // Pixels per world unit at this point; dividing desired pixels by it gives world
                // units, e.g. 24 px at 48 px/unit is 0.5.
                viewport.GetWorldToScreenScale(center, out double pixelsPerUnit);
                if (pixelsPerUnit > 2.3283064365386963E-10)
                    return Math.Max(desiredPixelSize / pixelsPerUnit, MinimumWorldSize);
            }

            double diagonal = bounds.Diagonal.Length;
            // Without a usable viewport scale the handle is 5% of the bounds diagonal, or 1.0 for
            // empty bounds.
            return diagonal > 2.3283064365386963E-10 ? Math.Max(diagonal * 0.05, MinimumWorldSize) : 1.0;
        }

        internal static Mesh CreateArrowMesh(Point3d tailPoint, Vector3d axis, double size, RhinoViewport viewport)
        {
            axis.Unitize();
            Mesh mesh = SyrarixSelector.CreateArrowGripMesh(Color.White);
            if (mesh == null)
                return null;

            // For non-vertical axes the grip is only rotated about Z, so the arrow stays lying
            // flat in the world XY plane.
            if (Math.Abs(axis * Vector3d.ZAxis) < 0.92)
            {
                double angle = Math.Atan2(axis.Y, axis.X);
                mesh.Transform(
                    Transform.Translation(tailPoint - Point3d.Origin)
                    * Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin)
                    * Transform.Scale(Point3d.Origin, size));
                return mesh;
            }

            // Near-vertical axes cannot be handled by a Z rotation, so the scaled grip is mapped
            // onto a plane whose X axis is the arrow axis.
            mesh.Transform(Transform.Scale(Point3d.Origin, size));
            Plane arrowPlane = CreateArrowPlane(tailPoint, axis, viewport);
            mesh.Transform(Transform.PlaneToPlane(Plane.WorldXY, arrowPlane));
            return mesh;
        }

        private static Plane CreateArrowPlane(Point3d origin, Vector3d axis, RhinoViewport viewport)
        {
            if (Math.Abs(axis * Vector3d.ZAxis) < 0.92)
                return new Plane(origin, axis, Vector3d.ZAxis);

            Vector3d cameraDirection = viewport?.CameraDirection ?? Vector3d.ZAxis;
            if (!cameraDirection.Unitize())
                cameraDirection = Vector3d.ZAxis;

            // The component of the camera direction along the arrow is removed so the plane's
            // second axis is perpendicular to it.
            cameraDirection -= axis * (cameraDirection * axis);
            if (!cameraDirection.Unitize())
            {
                cameraDirection = Math.Abs(axis * Vector3d.ZAxis) < 0.92 ? Vector3d.ZAxis : Vector3d.XAxis;
                cameraDirection -= axis * (cameraDirection * axis);
                cameraDirection.Unitize();
            }

            // The cross product gives a Y axis perpendicular to both the arrow and the view, so
            // the arrow's flat face points at the camera.
            Vector3d yAxis = Vector3d.CrossProduct(cameraDirection, axis);
            if (!yAxis.Unitize())
                yAxis = Vector3d.YAxis;

            return new Plane(origin, axis, yAxis);
        }
    }
}
