using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;
using syrarix.Core.Geometry;

namespace syrarix
{
    /// <summary>
    /// Casts a viewport pick ray into an analysis manager's scene: the part of the ray the display
    /// clips leave visible, in the manager's scene coordinates. Distances are along the unit
    /// direction of the line, from its start.
    /// </summary>
    internal static class AnalysisViewportHitTester
    {
        private const int MaxSkippedContextHits = 32;

        internal static bool IsWireframeDisplayMode(DisplayModeDescription mode) =>
            mode is not null &&
            (mode.Id == DisplayModeDescription.WireframeId ||
             (mode.EnglishName?.IndexOf("Wireframe", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0);

        /// <summary>
        /// The nearest visible hit. With preferAnalysis (a wireframe view shows no context
        /// surfaces), the ray goes on through context until it meets one of the manager's analysis
        /// meshes; when it meets none, the first hit stands. While an analysis runs the scene can
        /// be rebuilt under the query, which then reports a miss.
        /// </summary>
        internal static RayHit IntersectVisibleHit(
            AnalysisManager manager,
            Line line,
            bool preferAnalysis,
            IReadOnlyList<DisplayClipPlaneEquation> clips,
            bool analysisRunning = false)
        {
            var miss = new RayHit { hit = false, tfar = float.MaxValue };
            Vector3d direction = line.To - line.From;
            if (manager is null || !direction.Unitize())
                return miss;
            if (!DisplayClipPlaneProvider.TryGetVisibleRayInterval(new Ray3d(line.From, direction), clips, out double near, out double far))
                return miss;

            try
            {
                var origin = manager.ToSceneCoreVectorf(line.From);
                var dir = new syrarix.Core.Geometry.Vector3f((float)direction.X, (float)direction.Y, (float)direction.Z);
                RayHit first = manager.OptixManager.IntersectSingle(origin, dir, (float)near, (float)Math.Min(far, float.MaxValue));
                if (!first.hit || !preferAnalysis || manager.TryGetAnalysisEngineMesh(first.meshId, out _))
                    return first.hit ? first : miss;

                RayHit next = first;
                for (int skipped = 0; next.hit && skipped < MaxSkippedContextHits; skipped++)
                {
                    next = manager.OptixManager.IntersectSingle(origin, dir, next.tfar * 1.0001f + 1e-5f, (float)Math.Min(far, float.MaxValue));
                    if (next.hit && manager.TryGetAnalysisEngineMesh(next.meshId, out _))
                        return next;
                }
                return first;
            }
            catch (ObjectDisposedException) when (analysisRunning)
            {
                return miss;
            }
        }

        internal static Point3d GetHitPoint(Line line, RayHit hit)
        {
            Vector3d direction = line.To - line.From;
            if (!hit.hit || !direction.Unitize())
                return Point3d.Unset;
            return line.From + direction * hit.tfar;
        }

        /// <summary>
        /// True when the visible hit lies on one of the manager's analysis meshes.
        /// </summary>
        internal static bool TryGetFrontAnalysisHit(
            AnalysisManager manager,
            Line line,
            bool preferAnalysis,
            IReadOnlyList<DisplayClipPlaneEquation> clips,
            out AnalysisMesh mesh,
            out RayHit hit,
            out Point3d point)
        {
            hit = IntersectVisibleHit(manager, line, preferAnalysis, clips);
            point = GetHitPoint(line, hit);
            mesh = null;
            return hit.hit && manager.TryGetAnalysisEngineMesh(hit.meshId, out mesh);
        }
    }
}
