using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Utils;

namespace syrarix
{
    /// <summary>
    /// Casts a viewport pick line into an analysis manager's ray-tracing scene (its analysis meshes
    /// and the context around them), limited to the part of the line the clipping planes leave
    /// visible. The pick line runs from the far plane to the near plane, so the ray starts at its
    /// near end and the hit distance is measured from there.
    /// </summary>
    internal static class AnalysisViewportHitTester
    {
        /// <summary>Hits stepped through when looking past context geometry.</summary>
        private const int MaxSteps = 32;
        /// <summary>Relative advance past a hit, so the same surface is not found again.</summary>
        private const float StepMargin = 1e-4f;

        /// <summary>Modes that draw no shaded surfaces, so surfaces there do not hide each other.</summary>
        internal static bool IsWireframeDisplayMode(DisplayModeDescription mode) =>
            mode?.DisplayAttributes is { ShadingEnabled: false };

        /// <summary>
        /// The nearest visible hit. With <paramref name="preferAnalysis"/> (wireframe views) the ray
        /// looks past context geometry for an analysis mesh and falls back to the first hit. With
        /// <paramref name="analysisOnly"/> a hit counts only on an analysis mesh; context geometry in
        /// front (outside wireframe views) makes it a miss.
        /// </summary>
        internal static RayHit IntersectVisibleHit(
            AnalysisManager manager,
            Line pickLine,
            bool preferAnalysis,
            IReadOnlyList<DisplayClipPlaneEquation> clips,
            bool analysisOnly = false)
        {
            var miss = new RayHit { hit = false, tfar = float.MaxValue };
            if (manager?.OptixManager == null || !TryCreateRay(pickLine, clips, out Ray3d ray, out float tnear, out float tfar))
                return miss;

            var origin = manager.ToSceneCoreVectorf(ray.Position);
            var direction = ray.Direction.ToCoreVectorf();
            RayHit first = miss;
            for (int step = 0; step < MaxSteps && tnear <= tfar; step++)
            {
                RayHit hit = manager.OptixManager.IntersectSingle(origin, direction, tnear, tfar);
                if (!hit.hit)
                    break;
                if (manager.TryGetAnalysisEngineMesh(hit.meshId, out _))
                    return hit;
                if (!first.hit)
                    first = hit;
                if (!preferAnalysis)
                    break;
                tnear = hit.tfar + Math.Max(StepMargin, hit.tfar * StepMargin);
            }
            return analysisOnly ? miss : first;
        }

        /// <summary>The analysis mesh the pick line meets first, with the hit and its world point.</summary>
        internal static bool TryGetFrontAnalysisHit(
            AnalysisManager manager,
            Line pickLine,
            bool preferAnalysis,
            IReadOnlyList<DisplayClipPlaneEquation> clips,
            out AnalysisMesh mesh,
            out RayHit hit,
            out Point3d point)
        {
            mesh = null;
            point = Point3d.Unset;
            hit = IntersectVisibleHit(manager, pickLine, preferAnalysis, clips, analysisOnly: true);
            if (!hit.hit || !manager.TryGetAnalysisEngineMesh(hit.meshId, out mesh))
                return false;
            point = GetHitPoint(pickLine, hit);
            return point.IsValid;
        }

        /// <summary>The world point of a hit on the pick line; Unset for a miss.</summary>
        internal static Point3d GetHitPoint(Line pickLine, RayHit hit)
        {
            Vector3d direction = -pickLine.Direction;
            if (!hit.hit || !direction.Unitize())
                return Point3d.Unset;
            return pickLine.To + direction * hit.tfar;
        }

        private static bool TryCreateRay(Line pickLine, IReadOnlyList<DisplayClipPlaneEquation> clips,
            out Ray3d ray, out float tnear, out float tfar)
        {
            tnear = tfar = 0f;
            Vector3d direction = -pickLine.Direction;
            ray = default;
            if (!pickLine.IsValid || !direction.Unitize())
                return false;
            ray = new Ray3d(pickLine.To, direction);
            if (!DisplayClipPlaneProvider.TryGetVisibleRayInterval(ray, clips, out double near, out double far))
                return false;
            tnear = (float)near;
            tfar = (float)far;
            return float.IsFinite(tnear) && tnear <= tfar;
        }
    }
}
