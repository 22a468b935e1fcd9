/*
 * Decides which sample points of an analysis mesh count as exposed receivers, and supplies the
 * visibility bits and bounding-box helpers around that decision. BuildMask reads the mesh's
 * unfiltered valid points and normals and asks the OptiX manager for one exposure byte per point.
 * It falls back to an all-ones mask when cover is disabled, the geometry is unusable, or the
 * engine call throws. With a matching previous mask and dirty bounds, points inside those bounds
 * are recomputed and merged into a copy of the old mask when they are fewer than three quarters of
 * all points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace syrarix
{
    internal static class ReceiverEligibilityFilter
    {
        public const double TerrainBurialToleranceMeters = 0.05;
        public const double InterMeshContactToleranceMeters = 0.1;

        /// <summary>
        /// Bit flags combined by GetOptixVisibilityMask; the default bit is set in every mask it
        /// returns.
        /// </summary>
        private const byte OptixVisibilityDefault = 1;
        private const byte OptixVisibilityReceiverCover = 2;
        private const byte OptixVisibilityTerrain = 4;
        private const float ReceiverExposureNormalZThreshold = 0.25f;

        /// <summary>
        /// Terrain yields 1|4 = 5, other non-tree geometry 1|2 = 3, trees just 1; terrain is tested
        /// first, so a mesh flagged as both terrain and tree gets 5.
        /// </summary>
        public static byte GetOptixVisibilityMask(ObjectProperties props)
        {
            byte mask = OptixVisibilityDefault;
            if (props.IsTerrain)
            {
                mask |= OptixVisibilityTerrain;
            }
            else if (!props.IsTree)
            {
                mask |= OptixVisibilityReceiverCover;
            }
            return mask;
        }

        public static bool IsCoverageParticipant(ObjectProperties props)
        {
            return !props.IsTree;
        }

        public static float GetAttachedSceneMaxZ(
            IEnumerable<BaseMesh> baseMeshes,
            IEnumerable<AnalysisMesh> analysisMeshes)
        {
            // Starting at negative infinity lets any finite top win; if nothing contributes, such
            // as empty inputs or all meshes skipped, 0 is returned.
            float sceneMaxZ = float.NegativeInfinity;
            foreach (BaseMesh mesh in (baseMeshes ?? Enumerable.Empty<BaseMesh>())
                .Concat(analysisMeshes ?? Enumerable.Empty<AnalysisMesh>()))
            {
                // Null meshes, meshes without a core mesh and meshes whose EngineId is
                // uint.MaxValue add nothing to the height.
                if (mesh?.CoreMesh == null || mesh.EngineId == uint.MaxValue) continue;
                Core.Geometry.BoundingBox bounds = mesh.CoreMesh.BoundingBoxWorld;
                if (float.IsFinite(bounds.Max.Z))
                {
                    sceneMaxZ = Math.Max(sceneMaxZ, bounds.Max.Z);
                }
            }
            return float.IsFinite(sceneMaxZ) ? sceneMaxZ : 0f;
        }

        public static byte[] BuildMask(
            Core.Geometry.OptixManager optixManager,
            AnalysisMesh analysisMesh,
            ObjectProperties props,
            float rayOffset,
            float sceneMaxZ,
            float maxCoverDistance,
            float interMeshContactDistance,
            float terrainBurialTolerance,
            IReadOnlyList<Rhino.Geometry.BoundingBox> dirtyBounds = null,
            byte[] previousMask = null,
            string logPrefix = "Receiver")
        {
            // Any exception from the engine yields an all-eligible mask of sampleCount entries, so
            // a failed call treats every sample as exposed instead of aborting.
            byte[] ComputeMask(float[] maskPoints, float[] maskNormals, int sampleCount)
            {
                try
                {
                    return optixManager.ComputeReceiverExposureMask(
                        maskPoints,
                        maskNormals,
                        analysisMesh.EngineId,
                        rayOffset,
                        sceneMaxZ,
                        maxCoverDistance,
                        interMeshContactDistance,
                        terrainBurialTolerance,
                        ReceiverExposureNormalZThreshold);
                }
                catch (Exception)
                {
                    return CreateEligibleMask(sampleCount);
                }
            }

            float[] points = analysisMesh.CoreMesh.GetUnfilteredValidPoints();
            int pointCount = points.Length / 3;
            // A non-positive cover distance disables the test entirely: every point is eligible
            // and any previous mask is ignored.
            if (maxCoverDistance <= 0f)
            {
                return CreateEligibleMask(pointCount);
            }

            // The previous mask is reused only when its length matches the current point count,
            // and it is cloned so the caller's array is not written.
            byte[] eligibilityMask = (previousMask != null && previousMask.Length == pointCount)
                ? (byte[])previousMask.Clone()
                : CreateEligibleMask(pointCount);
            // Empty meshes and trees get the base mask back unchanged, either the copied previous
            // mask or all ones.
            if (pointCount == 0 || props.IsTree)
            {
                return eligibilityMask;
            }

            float[] normals = analysisMesh.CoreMesh.GetUnfilteredValidNormals();
            // Normals must pair one-to-one with points at three floats each; otherwise no exposure
            // test is run.
            if (normals.Length != points.Length)
            {
                return eligibilityMask;
            }

            // The incremental path needs at least one dirty box and a previous mask of matching
            // length.
            if (dirtyBounds != null && dirtyBounds.Count > 0 && previousMask != null && previousMask.Length == pointCount)
            {
                var dirtyIndices = new List<int>();
                for (int i = 0, offset = 0; i < pointCount; i++, offset += 3)
                {
                    if (PointInsideAnyBounds(points[offset], points[offset + 1], points[offset + 2], dirtyBounds))
                    {
                        dirtyIndices.Add(i);
                    }
                }

                // No point lies in a dirty region, so the copied previous mask is already current.
                if (dirtyIndices.Count == 0)
                {
                    return eligibilityMask;
                }

                // Integer threshold: with 100 points it is 300 / 4 = 75, so 74 dirty points are
                // recomputed alone while 75 or more fall through to a full recompute.
                if (dirtyIndices.Count < pointCount * 3 / 4)
                {
                    // Dirty coordinates and normals are packed contiguously so entry i of the
                    // partial result maps back to dirtyIndices[i].
                    var dirtyPoints = new float[dirtyIndices.Count * 3];
                    var dirtyNormals = new float[dirtyIndices.Count * 3];
                    for (int i = 0; i < dirtyIndices.Count; i++)
                    {
                        int sourcePoint = dirtyIndices[i] * 3;
                        int destPoint = i * 3;
                        dirtyPoints[destPoint] = points[sourcePoint];
                        dirtyPoints[destPoint + 1] = points[sourcePoint + 1];
                        dirtyPoints[destPoint + 2] = points[sourcePoint + 2];
                        dirtyNormals[destPoint] = normals[sourcePoint];
                        dirtyNormals[destPoint + 1] = normals[sourcePoint + 1];
                        dirtyNormals[destPoint + 2] = normals[sourcePoint + 2];
                    }

                    byte[] partial = ComputeMask(dirtyPoints, dirtyNormals, dirtyIndices.Count);
                    // Bounded by partial.Length as well, so if the engine returns fewer entries
                    // the remaining dirty points keep their previous values.
                    for (int i = 0; i < dirtyIndices.Count && i < partial.Length; i++)
                    {
                        eligibilityMask[dirtyIndices[i]] = partial[i];
                    }
                    return eligibilityMask;
                }
            }

            return ComputeMask(points, normals, pointCount);
        }

        private static byte[] CreateEligibleMask(int count)
        {
            // Negative counts clamp to an empty array.
            var mask = new byte[Math.Max(0, count)];
            Array.Fill(mask, (byte)1);
            return mask;
        }

        private static bool PointInsideAnyBounds(float x, float y, float z, IReadOnlyList<Rhino.Geometry.BoundingBox> bounds)
        {
            for (int i = 0; i < bounds.Count; i++)
            {
                Rhino.Geometry.BoundingBox b = bounds[i];
                // The test is inclusive, so a point on a box face counts as inside.
                if (x >= b.Min.X && x <= b.Max.X && y >= b.Min.Y && y <= b.Max.Y && z >= b.Min.Z && z <= b.Max.Z)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TryGetCoverageBounds(BaseMesh mesh, out Rhino.Geometry.BoundingBox bounds)
        {
            // On every false return the out value stays Empty.
            bounds = Rhino.Geometry.BoundingBox.Empty;
            if (mesh?.CoreMesh == null)
            {
                return false;
            }

            try
            {
                // False when the converted box is invalid or the core mesh has been disposed.
                bounds = ToRhinoBoundingBox(mesh.CoreMesh.BoundingBoxWorld);
                return bounds.IsValid;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public static Rhino.Geometry.BoundingBox InflateBounds(Rhino.Geometry.BoundingBox bounds, double padding)
        {
            // Non-positive padding returns the box unchanged; this never shrinks a box.
            if (padding <= 0d)
            {
                return bounds;
            }

            Rhino.Geometry.BoundingBox inflated = bounds;
            inflated.Inflate(padding);
            return inflated;
        }

        public static bool BoundsIntersect(Rhino.Geometry.BoundingBox a, Rhino.Geometry.BoundingBox b)
        {
            // Inclusive on every axis, so boxes that only touch count as intersecting; an invalid
            // box never intersects anything.
            return a.IsValid
                && b.IsValid
                && a.Min.X <= b.Max.X
                && a.Max.X >= b.Min.X
                && a.Min.Y <= b.Max.Y
                && a.Max.Y >= b.Min.Y
                && a.Min.Z <= b.Max.Z
                && a.Max.Z >= b.Min.Z;
        }

        private static Rhino.Geometry.BoundingBox ToRhinoBoundingBox(Core.Geometry.BoundingBox bounds)
        {
            // Float components of the core box are widened to doubles for the Rhino box.
            return new Rhino.Geometry.BoundingBox(
                new Rhino.Geometry.Point3d(bounds.Min.X, bounds.Min.Y, bounds.Min.Z),
                new Rhino.Geometry.Point3d(bounds.Max.X, bounds.Max.Y, bounds.Max.Z));
        }
    }
}
