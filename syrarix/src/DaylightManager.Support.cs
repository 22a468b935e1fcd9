/*
 * Computes daylight results for analysis meshes. It turns a world box into scene-relative float
 * coordinates. It solves one side's daylight factor under an overcast sky, showing each batch of
 * samples as it lands. It also counts, sensor by sensor, the minutes each sensor meets each
 * illuminance threshold. Both solvers check the analysis generation through
 * ShouldContinueAnalysis, so results from a superseded run are dropped or the run is cancelled.
 */
using System;
using System.Linq;
using System.Threading;
using Rhino.Geometry;
using syrarix.Core.Geometry;

namespace syrarix
{
    using Vector3f = syrarix.Core.Geometry.Vector3f;

    /// <summary>
    /// The daylight factor reconstruction and the direct (not retained) annual count.
    /// </summary>
    internal partial class DaylightManager
    {
        /// <summary>
        /// A world box in the scene's coordinates, whose origin is the scene origin.
        /// </summary>
        private static syrarix.Core.Geometry.BoundingBox Local(BoundingBox box, Point3d origin) =>
            new(new Vector3f((float)(box.Min.X - origin.X), (float)(box.Min.Y - origin.Y), (float)(box.Min.Z - origin.Z)),
                new Vector3f((float)(box.Max.X - origin.X), (float)(box.Max.Y - origin.Y), (float)(box.Max.Z - origin.Z)));

        /// <summary>
        /// Daylight factor of one side under the CIE overcast sky, solved progressively: each batch
        /// of samples is shown as it lands, and progress covers this side's share of all sides.
        /// </summary>
        private void ReconstructSides(AnalysisMesh[] meshes, bool backSide, int sideIndex, int sides, int generation)
        {
            BuildSkyComponentInputs(meshes, out var coreMeshes, out var validPoints, out var validIndices,
                out var instanceIds, out var sampleTransforms);
            // The sample count is used only to turn finished samples into a progress fraction, and
            // the clamp keeps it between 256 and 1,048,576.
            int samples = Math.Max(1, (int)Math.Clamp(InteriorSamples.CurrentValue, 256, 1_048_576));
            var result = ComputeProgressiveDaylightBatch(coreMeshes, validPoints, validIndices, instanceIds, sampleTransforms,
                GetModelUnitsMultiplier(), new[] { DaylightEnvironment.Overcast(1f) }, ResolveBounceReflectivity(), backSide,
                generation, factor: true, out var meshValidCounts, out var sensorIndices,
                (values, counts, indices) =>
                {
                    // Each batch is applied as soon as it arrives, as a factor with scale 1, so
                    // the display fills in progressively.
                    ApplyDaylightResults(meshes, values, counts, indices, backSide, 1f, true, generation);
                    int done = LastDaylightProgressive?.Samples ?? 0;
                    // The progress figure is this side's index plus its finished fraction, scaled
                    // over all sides: with side 1 of 2 and 512 of 1024 samples done, it is
                    // 100·(1+0.5)/2 = 75.
                    PublishDaylightProgress("Daylight Factor",
                        (int)Math.Round(100d * (sideIndex + (double)done / samples) / Math.Max(1, sides)), generation);
                });
            // The final values are applied only if this generation is still current, so a
            // superseded run cannot overwrite newer results.
            if (ShouldContinueAnalysis(generation))
                ApplyDaylightResults(meshes, result.Values, meshValidCounts, sensorIndices, backSide, 1f, true, generation);
        }

        /// <summary>
        /// Counts, per target, the minutes each sensor meets it: every sensor's paths are traced
        /// again for each batch of weather steps. Running scores of the preview target are written
        /// to partialScores as sensors finish.
        /// </summary>
        private void ComputeDaylightCountsBatched(
            AnalysisMesh[] meshes,
            Vector3f[] points,
            Vector3f[] directions,
            Vector3f[] normals,
            uint[] validIndices,
            uint[] provenance,
            DaylightEnvironment[] environments,
            double[] durations,
            float unitsMultiplier,
            float[] thresholds,
            float albedo,
            bool doubleSided,
            int[][] counts,
            int tileStride,
            DaylightRunSettings settings,
            out long tracedPaths,
            out long escapedPaths,
            out int completedSensors,
            out double processedMinutes,
            out DaylightCountProvenance countProvenance,
            int previewTargetIndex,
            float[][] partialScores,
            bool publishPreview,
            out DaylightCountCompletionStatistics completion,
            out DaylightTexelStatistics texels,
            int generation,
            Action<int, int> sensorCompleted,
            out int completedWeather,
            out int totalWeather,
            out double milliseconds,
            int maximumEnvironments,
            IProgress<DaylightProgress> progress,
            CancellationToken cancellationToken)
        {
            var started = System.Diagnostics.Stopwatch.StartNew();
            // The ray offset shrinks as the unit multiplier grows, and the multiplier is floored
            // at 1e-6 to avoid dividing by zero: a multiplier of 1 gives 1e-5, and 0.001 gives
            // 0.01.
            float rayOffset = 1e-5f / Math.Max(unitsMultiplier, 1e-6f);
            double totalMinutes = durations.Sum();
            // A non-positive maximum puts every environment into one batch, and the floor of 1
            // keeps the loop step from being zero when there are no environments.
            int batch = maximumEnvironments > 0 ? maximumEnvironments : Math.Max(1, environments.Length);
            tracedPaths = escapedPaths = 0;
            completedSensors = 0;
            // The provenance marks the counts as not retained and records why.
            countProvenance = new DaylightCountProvenance(false, settings.Samples, settings.MaxBounces,
                $"{settings.Samples} samples exceed the {DaylightAnnualTransport.MaxRetainedSamples} retained per sensor.");
            for (int s = 0; s < points.Length; s++)
            {
                for (int first = 0; first < environments.Length; first += batch)
                {
                    // Both a cancelled token and a stale generation end the run with
                    // OperationCanceledException, so callers handle them alike.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!ShouldContinueAnalysis(generation))
                        throw new OperationCanceledException();
                    // Escape paths are traced again for every batch, and the seed is varied by
                    // both the sensor index and the batch start.
                    var escapes = OptixManager.TraceDaylightEscapes(points[s], normals[s], settings.Samples, settings.MaxBounces,
                        albedo, settings.Seed ^ (uint)s ^ (uint)first, rayOffset);
                    tracedPaths += settings.Samples;
                    escapedPaths += escapes.Length;
                    for (int e = first; e < Math.Min(environments.Length, first + batch); e++)
                    {
                        // Each threshold the illuminance reaches gains the step's duration,
                        // truncated to whole minutes: 350 against thresholds 300 and 500 with a
                        // 60-minute step adds 60 to the first threshold only.
                        float illuminance = OptixManager.DaylightIlluminance(points[s], normals[s], escapes, environments[e], rayOffset);
                        for (int t = 0; t < thresholds.Length; t++)
                            if (illuminance >= thresholds[t])
                                counts[t][s] += (int)durations[e];
                    }
                }
                completedSensors++;
                // Partial scores are percentages of all minutes, and a zero total gives 0: 2190
                // counted of 4380 gives 50.
                if (partialScores is not null)
                    for (int t = 0; t < partialScores.Length && t < counts.Length; t++)
                        partialScores[t][s] = totalMinutes > 0 ? (float)(100.0 * counts[t][s] / totalMinutes) : 0f;
                sensorCompleted?.Invoke(s, completedSensors);
                // All entries are 1 while sensors remain and all are 0 once the last sensor
                // finishes.
                var active = new int[environments.Length];
                if (completedSensors < points.Length)
                    Array.Fill(active, 1);
                progress?.Report(new DaylightProgress(completedSensors, points.Length, completedSensors == points.Length ? 1 : 0, 1,
                    Math.Max(1, tileStride), active));
            }
            // Reaching this point means every sensor met every environment, so all minutes and
            // weather steps count as processed.
            processedMinutes = totalMinutes;
            completedWeather = totalWeather = environments.Length;
            completion = new DaylightCountCompletionStatistics(completedSensors, points.Length, completedWeather, totalWeather,
                processedMinutes, totalMinutes);
            texels = new DaylightTexelStatistics(points.Length, completedSensors, tracedPaths, escapedPaths);
            milliseconds = started.Elapsed.TotalMilliseconds;
        }
    }
}
