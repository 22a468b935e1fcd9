/*
 * Nested state and data-holder types for DaylightManager. SpatialDisplayState is the only type
 * here with logic: it gathers per-sensor annual counts for front and back receivers over four
 * coarse-to-fine spatial levels. BeginLevel opens a level, Accept folds in each finished progress
 * tile for one side, and CompleteLevel closes the level before the next BeginLevel is allowed.
 * Describe turns the current counters into a DaylightSpatialDisplayProgress snapshot. The other
 * types only carry values: weather steps, context mesh levels of detail, timing, cached sDA
 * scores, presentation flags, display quality and display frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using syrarix.Data.Interfaces;
using System.Diagnostics.CodeAnalysis;
using Eto.Forms;
using syrarix.Core.Geometry;
using syrarix.Services;
using syrarix.UI.Core;
using Rhino;
using Rhino.Geometry;
using Vortice.Direct3D11;

namespace syrarix
{
    internal partial class DaylightManager : AnalysisManager, IDaylightManager
    {
        internal sealed partial record DaylightSpatialDisplayProgress
        {
        }

        /// <summary>
        /// One weather interval: the environment to use, its length in minutes and its start time.
        /// </summary>
        private sealed record SdaWeatherStep(
            DaylightEnvironment Environment,
            int DurationMinutes,
            DateTime IntervalStart);

        /// <summary>
        /// Calls must run in the order BeginLevel, then Accept any number of times for either side,
        /// then CompleteLevel, once per level; breaking that order throws
        /// InvalidOperationException.
        /// </summary>
        internal sealed class SpatialDisplayState
        {
            /// <summary>
            /// Accept writes this as counts[target][original sensor index], storing whole minutes
            /// in the range 0 to the total duration.
            /// </summary>
            internal readonly int[][] FrontCounts;
            internal readonly int[][] BackCounts;
            /// <summary>
            /// A sensor is marked here once its tile is accepted and stays marked across all later
            /// levels, so no sensor can be solved twice.
            /// </summary>
            internal readonly bool[] FrontSolved;
            internal readonly bool[] BackSolved;
            /// <summary>
            /// Running totals over all levels so far, not per level; each equals the number of true
            /// flags in the matching Solved array.
            /// </summary>
            internal int FrontCompletedSensors { get; private set; }
            internal int BackCompletedSensors { get; private set; }
            internal int Stride { get; private set; }
            /// <summary>
            /// Both start at -1 so the first BeginLevel sees CompletedLevel == LevelIndex and opens
            /// level 0.
            /// </summary>
            internal int LevelIndex { get; private set; } = -1;
            internal int CompletedLevel { get; private set; } = -1;

            private readonly int totalMinutes;
            private readonly int totalWeather;
            private readonly int samples;
            private readonly int bounceCap;
            /// <summary>
            /// Cumulative sensor totals each side must reach before CompleteLevel accepts the
            /// current level.
            /// </summary>
            private int expectedFront;
            private int expectedBack;

            internal SpatialDisplayState(
                int targets, int frontSensors, int backSensors,
                int samples, int bounceCap, int weatherCount, int durationMinutes)
            {
                // A side may have zero sensors, but targets, samples, weather count and duration
                // must be positive.
                if (targets <= 0 || frontSensors < 0 || backSensors < 0
                    || samples <= 0 || bounceCap < 0 || weatherCount <= 0 || durationMinutes <= 0)
                    throw new ArgumentOutOfRangeException();
                this.samples = samples;
                this.bounceCap = bounceCap;
                totalMinutes = durationMinutes;
                totalWeather = weatherCount;
                FrontCounts = CreateSdaPassCounters(targets, frontSensors);
                BackCounts = CreateSdaPassCounters(targets, backSensors);
                FrontSolved = new bool[frontSensors];
                BackSolved = new bool[backSensors];
            }

            internal void BeginLevel(int stride, int frontAdded, int backAdded)
            {
                // The stride halves at each level: level 0 needs 8, then 4, 2 and 1, and a fifth
                // level (nextLevel 4) is rejected. The previous level must also be completed
                // first.
                int nextLevel = LevelIndex + 1;
                if (CompletedLevel != LevelIndex || nextLevel >= 4
                    || stride != (8 >> nextLevel) || frontAdded < 0 || backAdded < 0)
                    throw new InvalidOperationException(
                        "Complete both receiver sides before refining the spatial level.");
                Stride = stride;
                LevelIndex = nextLevel;
                // Expected totals add to what is already solved: with 10 front sensors done and 30
                // added, the level must end at 40, and that number cannot exceed
                // FrontSolved.Length.
                expectedFront = checked(FrontCompletedSensors + frontAdded);
                expectedBack = checked(BackCompletedSensors + backAdded);
                if (expectedFront > FrontSolved.Length || expectedBack > BackSolved.Length)
                    throw new ArgumentOutOfRangeException();
            }

            internal bool Accept(
                DaylightAnnualSpatialProgress progress,
                bool backSide)
            {
                // Progress must match the current stride, level, weather count and duration
                // exactly. A report that already marks the level complete is rejected.
                if (progress.Stride != Stride || progress.LevelIndex != LevelIndex
                    || progress.TotalLevels != 4
                    || progress.TotalWeather != totalWeather
                    || progress.TotalDuration != totalMinutes
                    || progress.CompletedWeather < 0 || progress.CompletedWeather > totalWeather
                    || progress.ProcessedDuration < 0d
                    || progress.ProcessedDuration > totalMinutes
                    || progress.IsLevelComplete)
                    throw new InvalidOperationException(
                        "Daylight progress does not belong to the current spatial level.");
                // Partial progress returns false and changes nothing; only tiles that cover all
                // weather and the full duration are recorded.
                if (progress.CompletedWeather != totalWeather
                    || progress.ProcessedDuration != totalMinutes)
                    return false;

                bool[] solved = backSide ? BackSolved : FrontSolved;
                int[][] counts = backSide ? BackCounts : FrontCounts;
                IReadOnlyList<int> originals = progress.OriginalSensorIndices;
                if (progress.TotalSensors != solved.Length
                    || progress.TileCounts.Count != counts.Length
                    || originals.Count == 0)
                    throw new InvalidOperationException("Daylight tile shape changed.");
                // Every original index is checked before any count is written. A duplicate, an
                // out-of-range index or a sensor solved earlier throws.
                var seen = new HashSet<int>();
                foreach (int original in originals)
                    if ((uint)original >= (uint)solved.Length || solved[original]
                        || !seen.Add(original))
                        throw new InvalidOperationException(
                            "A daylight sensor cannot be solved twice or change its identity.");
                for (int target = 0; target < counts.Length; target++)
                {
                    if (progress.TileCounts[target].Count != originals.Count)
                        throw new InvalidOperationException("Daylight target shape changed.");
                    for (int local = 0; local < originals.Count; local++)
                    {
                        // Each value must be a finite whole number of minutes: 125.0 is stored as
                        // 125, while 125.5, -1 or anything above totalMinutes throws.
                        double raw = progress.TileCounts[target][local];
                        if (!double.IsFinite(raw) || raw < 0d || raw > totalMinutes
                            || raw != Math.Truncate(raw))
                            throw new InvalidOperationException(
                                "Daylight returned an invalid occupied duration.");
                        counts[target][originals[local]] = checked((int)raw);
                    }
                }
                // Sensors are flagged and counted only after all targets have been written, so a
                // tile that throws partway leaves its sensors unsolved.
                foreach (int original in originals)
                    solved[original] = true;
                if (backSide)
                    BackCompletedSensors += originals.Count;
                else
                    FrontCompletedSensors += originals.Count;
                return true;
            }

            internal void CompleteLevel()
            {
                // Because && binds tighter than ||, the check that every sensor is solved applies
                // only at stride 1. Earlier levels only need to reach the totals set by
                // BeginLevel.
                if (LevelIndex < 0 || FrontCompletedSensors != expectedFront
                    || BackCompletedSensors != expectedBack
                    || Stride == 1 && (FrontCompletedSensors != FrontSolved.Length
                        || BackCompletedSensors != BackSolved.Length))
                    throw new InvalidOperationException(
                        "Both sides must finish their original sensors before the spatial barrier.");
                CompletedLevel = LevelIndex;
            }

            /// <summary>
            /// With no progress, the weather and duration done are reported as zero; the level
            /// count is always reported as 4.
            /// </summary>
            internal DaylightSpatialDisplayProgress Describe(
                DaylightAnnualSpatialProgress? progress, bool backSide) => new(
                    Stride, LevelIndex, 4, CompletedLevel,
                    samples, bounceCap, backSide,
                    progress?.CompletedWeather ?? 0, totalWeather,
                    progress?.ProcessedDuration ?? 0d, totalMinutes,
                    FrontCompletedSensors, FrontSolved.Length,
                    BackCompletedSensors, BackSolved.Length);
        }

        /// <summary>
        /// Keeps a context mesh with its reduced geometry, region, triangle counts before and after
        /// reduction, and the time taken in milliseconds.
        /// </summary>
        private sealed class ContextLod
        {
            public uint EngineId;
            public CoreMesh Source;
            public CoreMesh LodGeometry;
            public syrarix.Core.Geometry.BoundingBox Region;
            public long SurfacesKey;
            public bool Refined;
            public int SourceTriangles;
            public int LodTriangles;
            public double Milliseconds;
            /// <summary>
            /// Starts at uint.MaxValue rather than 0.
            /// </summary>
            public uint LodEngineId = uint.MaxValue;
        }

        /// <summary>
        /// Per-phase durations in seconds for an autonomy run; PublicationSeconds defaults to zero
        /// when not given.
        /// </summary>
        internal sealed record AutonomyTiming(
            double DiffuseSeconds, double SunSeconds,
            double CountSeconds, int TimeSteps,
            double PublicationSeconds = 0d);

        private sealed class SdaResultCache
        {
            /// <summary>
            /// Every array defaults to empty rather than null, so an unset cache can be read
            /// safely.
            /// </summary>
            public double[] TargetLuxValues { get; init; } = Array.Empty<double>();
            public float[][] FrontScoresByTarget { get; init; } = Array.Empty<float[]>();
            public uint[] FrontMeshValidCounts { get; init; } = Array.Empty<uint>();
            public uint[] FrontValidIndices { get; init; } = Array.Empty<uint>();
            public float[][] BackScoresByTarget { get; init; } = Array.Empty<float[]>();
            public uint[] BackMeshValidCounts { get; init; } = Array.Empty<uint>();
            public uint[] BackValidIndices { get; init; } = Array.Empty<uint>();
            public DaylightCountProvenance FrontProvenance { get; init; }
            public DaylightCountProvenance BackProvenance { get; init; }
            public DaylightCountCompletionStatistics FrontCompletionStatistics { get; init; }
            public DaylightCountCompletionStatistics BackCompletionStatistics { get; init; }
            /// <summary>
            /// True only when a back-side score array has been supplied.
            /// </summary>
            public bool HasBackScores => BackScoresByTarget.Length != 0;
        }

        private sealed class DaylightPresentation
        {
            public int Generation;
            public int AutonomySerial;
            public string Label;
            public int? Percent;
            public bool? ShowProgress;
            public bool ResetAutonomy;
            public bool HasPreview;
        }

        /// <summary>
        /// Sample count, bounce cap and resolved-versus-total sensor counts that describe how
        /// refined a displayed frame is.
        /// </summary>
        internal sealed record DaylightDisplayQuality(
            int Samples,
            int BounceCap,
            int ResolvedSensors,
            int TotalSensors,
            bool WholeYearPerResolvedSensor);

        private sealed partial class DaylightDisplayFrame
        {
            /// <summary>
            /// All fields are readonly, so a frame does not change once it has been built.
            /// </summary>
            internal readonly AnalysisMesh Mesh;
            internal readonly bool BackSide;
            internal readonly int Width;
            internal readonly int Height;
            internal readonly int AppearanceVersion;
            internal readonly int ValidCount;
            internal readonly long Sequence;
            internal readonly DaylightDisplayQuality Quality;
            internal readonly float[] Latent;
            internal readonly float[] PreviewLatent;
            internal readonly bool[] ValidPixels;
            internal readonly byte[] Pixels;
        }
    }
}
