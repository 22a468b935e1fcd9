/*
 * Turns a viewport's clipping-plane objects into plane equations and tests points and rays against
 * them, and keeps a comparable key for a pick ray with its planes. GetActiveClipPlanes fills a
 * caller-owned list; IsPointVisible and TryGetVisibleRayInterval then read that list with one
 * shared rule: a point p is visible when X·px + Y·py + Z·pz + D is not below −1e-7 for every
 * plane. DaylightHoverQuery copies such a list so that Matches can compare it later against fresh
 * inputs.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Point = System.Drawing.Point;

namespace syrarix
{
    /// <summary>
    /// Single-slot cache key for Daylight hover candidate sets.
    ///
    /// The key includes only the viewport-pick inputs that define a ray at the mouse
    /// position. Display settings request different analysis data, not a different pick set.
    /// </summary>
    internal sealed class DaylightHoverQuery
    {
        public Line Line { get; }
        public System.Guid ViewportId { get; }
        public Point ScreenPoint { get; }
        public bool PreferAnalysis { get; }
        public DisplayClipPlaneEquation[] Clips { get; }

        /// <summary>
        /// ToArray copies the planes, so later edits to the caller's list cannot change this key;
        /// null becomes an empty array.
        /// </summary>
        public DaylightHoverQuery(Line line, System.Guid viewportId, Point screenPoint, bool preferAnalysis, IReadOnlyList<DisplayClipPlaneEquation> clips)
        {
            Line = line;
            ViewportId = viewportId;
            ScreenPoint = screenPoint;
            PreferAnalysis = preferAnalysis;
            Clips = clips?.ToArray() ?? System.Array.Empty<DisplayClipPlaneEquation>();
        }

        /// <summary>
        /// Compares by exact equality, with no tolerance, on the viewport, both line endpoints, the
        /// flag and every plane coefficient in order. ScreenPoint is not compared, and null clips
        /// count as zero planes. The indexing in the loop relies on the length check above.
        /// </summary>
        public bool Matches(Line line, System.Guid viewportId, bool preferAnalysis, IReadOnlyList<DisplayClipPlaneEquation> clips)
        {
            if (ViewportId != viewportId ||
                Line.From != line.From ||
                Line.To != line.To ||
                PreferAnalysis != preferAnalysis ||
                Clips.Length != (clips?.Count ?? 0))
            {
                return false;
            }

            for (int i = 0; i < Clips.Length; i++)
            {
                if (Clips[i].X != clips[i].X ||
                    Clips[i].Y != clips[i].Y ||
                    Clips[i].Z != clips[i].Z ||
                    Clips[i].D != clips[i].D)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Coefficients of the plane X·x + Y·y + Z·z + D = 0. When built by TryGetClipEquation, (X, Y,
    /// Z) is a unit normal, so the value at a point is its signed distance.
    /// </summary>
    internal readonly struct DisplayClipPlaneEquation
    {
        internal readonly double X;
        internal readonly double Y;
        internal readonly double Z;
        internal readonly double D;

        internal DisplayClipPlaneEquation(double x, double y, double z, double d)
        {
            X = x;
            Y = y;
            Z = z;
            D = d;
        }
    }

    /// <summary>
    /// Extracts the live display clip equations for a viewport.
    ///
    /// These planes describe the region the viewport is allowed to render or pick.
    /// They are deliberately separate from the work-plane cylinder clip: the cylinder
    /// limits data content to the workspace, while active display clips limit view/ray
    /// hit captures to the portion the user can currently see.
    /// </summary>
    internal static class DisplayClipPlaneProvider
    {
        /// <summary>
        /// A point up to 1e-7 on the hidden side of a plane still counts as visible, so points
        /// lying on the plane are not lost to rounding.
        /// </summary>
        private const double DefaultTolerance = 1.0e-7;

        internal static void GetActiveClipPlanes(
            RhinoDoc doc,
            RhinoViewport viewport,
            IList<DisplayClipPlaneEquation> clipPlanes,
            int maxCount = int.MaxValue)
        {
            // Clearing first means every early return leaves the list empty instead of holding
            // planes from an earlier call.
            clipPlanes?.Clear();
            if (doc == null || viewport == null || clipPlanes == null || maxCount <= 0)
                return;

            ClippingPlaneObject[] clippingPlaneObjects = doc.Objects.FindClippingPlanesForViewport(viewport);
            if (clippingPlaneObjects == null || clippingPlaneObjects.Length == 0)
                return;

            foreach (ClippingPlaneObject clippingPlaneObject in clippingPlaneObjects)
            {
                // maxCount limits accepted equations; objects whose plane cannot be read are
                // skipped and do not use up a slot.
                if (clipPlanes.Count >= maxCount)
                    break;

                if (TryGetClipEquation(clippingPlaneObject, out DisplayClipPlaneEquation equation))
                    clipPlanes.Add(equation);
            }
        }

        internal static bool IsPointVisible(Point3d point, IReadOnlyList<DisplayClipPlaneEquation> clipPlanes)
        {
            if (clipPlanes == null || clipPlanes.Count == 0)
                return true;

            for (int i = 0; i < clipPlanes.Count; i++)
            {
                DisplayClipPlaneEquation plane = clipPlanes[i];
                if ((plane.X * point.X) + (plane.Y * point.Y) + (plane.Z * point.Z) + plane.D < -DefaultTolerance)
                    return false;
            }

            return true;
        }

        internal static bool TryGetVisibleRayInterval(
            Ray3d ray,
            IReadOnlyList<DisplayClipPlaneEquation> clipPlanes,
            out double near,
            out double far)
        {
            near = 0.0;
            far = double.PositiveInfinity;

            // A null list leaves the whole ray [0, ∞) visible. An empty list gives the same result
            // because the loop never runs.
            if (clipPlanes == null)
                return true;

            foreach (DisplayClipPlaneEquation plane in clipPlanes)
            {
                double numerator = (plane.X * ray.Position.X) + (plane.Y * ray.Position.Y) + (plane.Z * ray.Position.Z) + plane.D;
                double denominator = (plane.X * ray.Direction.X) + (plane.Y * ray.Direction.Y) + (plane.Z * ray.Direction.Z);
                // The ray is parallel to the plane, so it is either visible along its whole length
                // or nowhere.
                if (denominator == 0.0)
                {
                    if (numerator < -DefaultTolerance)
                        return false;
                    continue;
                }

                // This solves numerator + t·denominator = −tolerance. For the plane (0,0,1,0) and
                // a ray from (0,0,−5) along +z, t ≈ 5, so the visible part starts at t = 5.
                double t = (-DefaultTolerance - numerator) / denominator;
                // A positive denominator means the ray enters the visible side and raises near; a
                // negative one means it leaves that side and lowers far.
                if (denominator > 0.0)
                    near = System.Math.Max(near, t);
                else
                    far = System.Math.Min(far, t);

                // Once near passes far, the plane constraints leave no visible stretch of the ray.
                if (near > far)
                    return false;
            }

            return true;
        }

        private static bool TryGetClipEquation(ClippingPlaneObject clippingPlane, out DisplayClipPlaneEquation equation)
        {
            equation = default;

            ClippingPlaneSurface geometry = clippingPlane?.ClippingPlaneGeometry;
            if (geometry == null || !geometry.IsValid)
                return false;

            Plane plane = geometry.Plane;
            if (!plane.IsValid)
                return false;

            // A clipping plane with a dynamic transform is moved by it. If the plane cannot be
            // transformed, the object is rejected rather than used at its old position.
            if (TryGetDynamicTransform(clippingPlane, out Transform xf) &&
                !plane.Transform(xf))
            {
                return false;
            }

            Vector3d normal = plane.Normal;
            // Unitize fails on a zero-length normal; a unit normal makes the equation value a true
            // distance.
            if (!normal.Unitize())
                return false;

            Point3d origin = plane.Origin;
            // d = −n·origin. A normal of (0,0,1) with origin (0,0,2) gives d = −2, so points with
            // z ≥ 2 pass IsPointVisible.
            double d = -Vector3d.Multiply(normal, new Vector3d(origin.X, origin.Y, origin.Z));
            equation = new DisplayClipPlaneEquation(normal.X, normal.Y, normal.Z, d);
            return true;
        }

        private static bool TryGetDynamicTransform(RhinoObject rhinoObject, out Transform transform)
        {
            transform = Transform.Identity;
            if (rhinoObject == null || !rhinoObject.HasDynamicTransform)
                return false;

            if (!rhinoObject.GetDynamicTransform(out transform))
                return false;

            // An identity or invalid transform reports false, so the caller leaves the plane
            // unchanged.
            return transform.IsValid && transform != Transform.Unset && transform != Transform.Identity;
        }
    }
}
