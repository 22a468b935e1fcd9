/*
 * Runs the sDA daylight counting for one surface side at a time, either as a batch that writes
 * finished counts into counter arrays or as a spatial study that feeds each progress report into
 * the shared daylightDisplay. Both paths give their solver the same transmittance, id and
 * cancellation settings, and both send provenance and completion statistics into front or back
 * fields through the bind helpers. Progress is published as a rounded value scaled by
 * SdaTargetLuxMin. Elapsed time is added to skyTicks, countTicks and publicationTicks.
 * DaylightExportSide later reads a side's bound provenance together with its study and tile list.
 */
using System.Diagnostics;
using Eto.Drawing;
using syrarix.Core.Geometry;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;
using UIColor = Eto.Drawing.Color;
namespace syrarix
{
    partial class DaylightManager : AnalysisManager, IDaylightManager
    {
        void BindProvenance(DaylightCountProvenance value, bool backSide)
        {
            // Cancellation is checked before the side's field is overwritten.
            CheckDaylightCancel();
            if (backSide) backProvenance = value; else frontProvenance = value;
        }

        void BindCompletionStatistics(DaylightCountCompletionStatistics value,
            bool backSide)
        {
            CheckDaylightCancel();
            if (backSide) backCompletionStatistics = value;
            else frontCompletionStatistics = value;
        }

        (bool BackSide, DaylightTexelStatistics? Texels, string? FallbackReason,
            (string Name, double Minutes)[] Phases, DaylightCountTileSchedule[] Tiles)
            DaylightExportSide((bool BackSide, DaylightAnnualSpatialStudy Study,
                List<DaylightCountTileSchedule> Tiles) side)
        {
            // If the solver never reported provenance for this side, FallbackReason comes back
            // null.
            var provenance = side.BackSide ? backProvenance : frontProvenance;
            // ToArray gives the tuple its own arrays, so later changes to the study's phase list
            // or the tile list do not show through.
            return (side.BackSide, side.Study.TexelStatistics,
                provenance?.EstimatorFallbackReason,
                side.Study.ConstructionPhases.ToArray(), side.Tiles.ToArray());
        }

        int DaylightBatch(OptixManager.DaylightSensors sensors, AnalysisMesh[] meshes,
            int[][] counters, bool backSide, DaylightEnvironment[] environments,
            double[] durations, float[] thresholds, DaylightRunSettings settings,
            int targetIndex, int done, int total)
        {
            // With no sensors nothing is counted and the running done total is returned unchanged.
            if (sensors == null || sensors.Points.Length == 0) return done;
            var start = Stopwatch.GetTimestamp();
            try
            {
                // In the callback, start is the first sensor index of this chunk and count its
                // length; each counter row s is filled from completed[s]. The checked cast throws
                // OverflowException if a count exceeds the int range.
                DaylightAnnualTransport.Count(OptixManager, sensors.Points, sensors.Normals,
                    environments, durations, thresholds, settings,
                    (start, count, completed) =>
                    {
                        CheckDaylightCancel();
                        for (var s = 0; s < counters.Length; s++)
                            for (var i = 0; i < count; i++)
                                counters[s][start + i] =
                                    checked((int)completed[s][i]);
                        done += count;
                        // The flag start + count == sensors.Points.Length tells the scheduler
                        // whether this chunk reaches the last sensor.
                        if (AnalysisViewportUpdateScheduler.ShouldPublishProgressiveDisplay(
                            ref lastPublishTicks, start + count == sensors.Points.Length))
                            ApplySdaResults(meshes, counters[targetIndex], totalMinutes,
                                sensors.MeshCounts, sensors.ValidIndices, backSide, false,
                                generation, start + count);
                        // Multiplication happens before division, so done / total scales
                        // SdaTargetLuxMin before rounding.
                        PublishDaylightProgress("sDA",
                            (int)Math.Round(SdaTargetLuxMin * done / total), generation);
                        CheckDaylightCancel();
                    }, cancellationToken: default,
                    lightTransmittance: albedo,
                    transmittanceThreshold: 1e-5f / Math.Max(unitsMultiplier, 1e-6f),
                    selfIds: sensors.SelfIds, faceIds: sensors.FaceIds,
                    checkCancellation: CheckDaylightCancel, maximumEnvironments: environmentBatchSize,
                    provenance: value => BindProvenance(value, backSide),
                    completionStatistics: value =>
                        BindCompletionStatistics(value, backSide));
                return done;
            }
            finally { skyTicks += Stopwatch.GetTimestamp() - start; }
        }

        void ObserveDaylightCancellation(object _)
        {
            // Returns early while the run is still current or already cancelled, so only the first
            // stale notification records LastAutonomyCancelTicks.
            if (IsAnalysisRunCurrent(generation) || runCancellation.IsCancellationRequested) return;
            LastAutonomyCancelTicks = Stopwatch.GetTimestamp();
            // The token source may already be disposed, and in that case the exception is ignored.
            try { runCancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        DaylightAnnualSpatialStudy? DaylightSpatialSolve(OptixManager.DaylightSensors sensors,
            AnalysisMesh[] meshes, DaylightSpatialSamplePlan plan, bool backSide,
            DaylightEnvironment[] environments, double[] durations, float[] thresholds,
            DaylightRunSettings settings, List<DaylightCountTileSchedule> tiles)
        {
            if (sensors == null || sensors.Points.Length == 0)
                return null;
            void HandleProgress(DaylightAnnualSpatialProgress progress)
            {
                CheckDaylightCancel();
                // Level-complete reports return here before any display, timing or progress
                // update.
                if (progress.IsLevelComplete) return;
                var tick = Stopwatch.GetTimestamp();
                var firstTile = daylightDisplay.Accept(progress, backSide);
                if (firstTile) MarkFirstFamilyInterpreted("firstTile");
                countTicks += Stopwatch.GetTimestamp() - tick;
                lastDaylightProgress = progress;
                lastDaylightBackSide = backSide;
                // CompletedWeather counts finished steps from 1, so a value of 3 reads
                // timeSteps[2]; a value of 0 leaves the start null and the duration 0.
                var weather = progress.CompletedWeather > 0
                    ? timeSteps[progress.CompletedWeather - 1] : null;
                var snapshot = daylightDisplay.Describe(progress, backSide) with
                {
                    LastWeatherIntervalStart = weather?.IntervalStart,
                    LastWeatherDurationMinutes = weather?.DurationMinutes ?? 0
                };
                PublishSpatialDisplayProgress(snapshot, generation);
                // The first full publish happens only on the first tile, and only when the
                // scheduler allows it.
                if (firstTile && AnalysisViewportUpdateScheduler.ShouldPublishProgressiveDisplay(
                    ref lastPublishTicks))
                    DaylightSpatialFirstPublish(sensors, meshes, plan, backSide);
                // Completed sensors from both sides, plus the finished share of the current tile
                // unless it is the first one. For example, 200 sensors with 30 of 120 duration
                // processed add 50.
                double weighted = daylightDisplay.FrontCompletedSensors
                    + daylightDisplay.BackCompletedSensors;
                if (!firstTile)
                    weighted += progress.OriginalSensorIndices.Count
                        * progress.ProcessedDuration / progress.TotalDuration;
                QueueDaylightPresentation(generation, "sDA",
                    (int)Math.Round(SdaTargetLuxMin * weighted / allSensors), null, false, false);
                CheckDaylightCancel();
            }
            // Unlike the batch path, this study receives runCancellation.Token. Each submitted
            // tile is appended to tiles, which DaylightExportSide later copies.
            return new DaylightAnnualSpatialStudy(OptixManager,
                sensors.Points, sensors.Normals, environments, durations, thresholds,
                settings, plan, HandleProgress, cancellationToken: runCancellation.Token,
                lightTransmittance: albedo,
                transmittanceThreshold: 1e-5f / Math.Max(unitsMultiplier, 1e-6f),
                selfIds: sensors.SelfIds, faceIds: sensors.FaceIds,
                checkCancellation: CheckDaylightCancel,
                maximumEnvironments: environmentBatchSize,
                provenance: value => BindProvenance(value, backSide),
                completionStatistics: value =>
                    BindCompletionStatistics(value, backSide),
                submittedTile: (_, tile) => tiles.Add(tile));
        }

        void DaylightSpatialFirstPublish(OptixManager.DaylightSensors sensors,
            AnalysisMesh[] meshes, DaylightSpatialSamplePlan plan, bool backSide)
        {
            CheckDaylightCancel();
            var start = Stopwatch.GetTimestamp();
            try
            {
                // Counts for targetIndex and the solved flags are taken from the same side of
                // daylightDisplay.
                ApplySpatialSdaResults(meshes, (backSide
                    ? daylightDisplay.BackCounts : daylightDisplay.FrontCounts)[targetIndex],
                    backSide ? daylightDisplay.BackSolved
                        : daylightDisplay.FrontSolved,
                    totalMinutes, sensors, plan, daylightDisplay.Stride, backSide,
                    generation);
                MarkFirstFamilyInterpreted("firstPublish");
                PublishHoverResults(false);
            }
            finally { publicationTicks += Stopwatch.GetTimestamp() - start; }
        }
    }
}
