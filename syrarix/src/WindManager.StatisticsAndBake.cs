/*
 * Turns solver output into recorded frames, baked textured meshes and histogram statistics for the
 * wind, speedup, comfort and UTCI displays. Live refresh and baking both capture a
 * WindFrameSnapshot from the solver, or reuse the displayed recorded frame, then build RGBA pixels
 * or statistics from its values. Offline recording maps solver iterations to playback frame
 * indices at a fixed frame rate and appends frames under a memory budget. Methods whose names end
 * in Locked expect the caller to hold _solverLock. Only the gradient colour cache uses its own
 * lock. Statistics are stored on the calling thread but announced on the Rhino UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Diagnostics;
using syrarix.Core.Geometry;
using Rhino.Geometry;
using Rhino;
using syrarix.Data;
using syrarix.Core.Weather;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Picks a reference point on the surface and snaps the display grid to it, then rebuilds
        /// DisplayTransform. The reference is the valid point nearest, in XY, to the centroid of
        /// all valid points after they go through sceneToWorld, the analysis transform and the
        /// simulation transform, in that order. The chosen index is cached only when the analysis
        /// transform is a pure translation. A translation moves every point by the same amount, so
        /// the same point stays nearest to the centroid.
        /// </summary>
        private void UpdateSurfaceGridOffsetAndDisplayTransform(
            WindAnalysisSurfaceState surface,
            Transform analysisTransform,
            double cellSizeUnits,
            Transform sceneToWorld)
        {
            // A null surface is left untouched. No transform is rebuilt.
            if (surface == null)
            {
                return;
            }

            // Transform.Unset is treated as identity so the point transforms below and the display
            // transform never use an unset matrix.
            surface.AnalysisTransform = analysisTransform == Transform.Unset
                ? Transform.Identity
                : analysisTransform;
            // Offsets start at zero, so a surface with no usable points, or a non-positive cell
            // size, gets a display transform with no snapping. The Z offset is never changed after
            // this point.
            surface.GridOffsetXUnits = 0.0;
            surface.GridOffsetYUnits = 0.0;
            surface.GridOffsetZUnits = 0.0;

            if (surface.ValidPoints != null && surface.ValidCount > 0 && cellSizeUnits > 0.0)
            {
                // ValidPoints is a flat x,y,z array. Clamping to Length / 3 keeps a ValidCount
                // that is too large from reading past the end.
                int validCount = Math.Min(surface.ValidCount, surface.ValidPoints.Length / 3);
                bool canReuseReference = IsTranslationOnly(surface.AnalysisTransform);
                int bestIndex = -1;
                // The cached index is reused only if the point array is the same instance and the
                // count, scene transform and simulation transform all still match the values
                // stored when the index was chosen.
                if (canReuseReference &&
                    surface.GridOffsetReferenceIndex >= 0 &&
                    surface.GridOffsetReferenceIndex < validCount &&
                    ReferenceEquals(surface.GridOffsetReferencePoints, surface.ValidPoints) &&
                    surface.GridOffsetReferenceCount == validCount &&
                    surface.GridOffsetReferenceSceneToWorld == sceneToWorld &&
                    surface.GridOffsetReferenceSimulation == _currentSimulationTransform)
                {
                    bestIndex = surface.GridOffsetReferenceIndex;
                }
                else
                {
                    // First pass: average X and Y of every valid transformed point. Points that
                    // are invalid before transforming are skipped and do not count.
                    double centroidX = 0.0;
                    double centroidY = 0.0;
                    int count = 0;
                    for (int i = 0; i < validCount; i++)
                    {
                        int baseIndex = i * 3;
                        Point3d point = new Point3d(
                            surface.ValidPoints[baseIndex],
                            surface.ValidPoints[baseIndex + 1],
                            surface.ValidPoints[baseIndex + 2]);
                        if (!point.IsValid)
                        {
                            continue;
                        }

                        point.Transform(sceneToWorld);
                        point.Transform(surface.AnalysisTransform);
                        point.Transform(_currentSimulationTransform);
                        centroidX += point.X;
                        centroidY += point.Y;
                        count++;
                    }

                    // Second pass: find the point closest to the centroid in XY. If no point was
                    // valid, bestIndex stays -1 and the offsets stay zero.
                    if (count > 0)
                    {
                        centroidX /= count;
                        centroidY /= count;
                        double bestDistSq = double.MaxValue;
                        for (int i = 0; i < validCount; i++)
                        {
                            int baseIndex = i * 3;
                            Point3d point = new Point3d(
                                surface.ValidPoints[baseIndex],
                                surface.ValidPoints[baseIndex + 1],
                                surface.ValidPoints[baseIndex + 2]);
                            if (!point.IsValid)
                            {
                                continue;
                            }

                            point.Transform(sceneToWorld);
                            point.Transform(surface.AnalysisTransform);
                            point.Transform(_currentSimulationTransform);
                            double dx = point.X - centroidX;
                            double dy = point.Y - centroidY;
                            double distSq = dx * dx + dy * dy;
                            if (distSq < bestDistSq)
                            {
                                bestDistSq = distSq;
                                bestIndex = i;
                            }
                        }
                    }

                    // The cache is stored only for translation-only transforms. Otherwise it is
                    // cleared so a later call cannot reuse an index found under a rotation or
                    // scale.
                    if (canReuseReference && bestIndex >= 0)
                    {
                        surface.GridOffsetReferenceIndex = bestIndex;
                        surface.GridOffsetReferencePoints = surface.ValidPoints;
                        surface.GridOffsetReferenceCount = validCount;
                        surface.GridOffsetReferenceSceneToWorld = sceneToWorld;
                        surface.GridOffsetReferenceSimulation = _currentSimulationTransform;
                    }
                    else
                    {
                        surface.GridOffsetReferenceIndex = -1;
                        surface.GridOffsetReferencePoints = null;
                    }
                }

                // The chosen point is transformed again through the same three transforms. Its
                // world X and Y decide how far the grid must shift to line up with cells of
                // cellSizeUnits.
                if (bestIndex >= 0)
                {
                    int baseIndex = bestIndex * 3;
                    Point3d bestPoint = new Point3d(
                        surface.ValidPoints[baseIndex],
                        surface.ValidPoints[baseIndex + 1],
                        surface.ValidPoints[baseIndex + 2]);
                    bestPoint.Transform(sceneToWorld);
                    bestPoint.Transform(surface.AnalysisTransform);
                    bestPoint.Transform(_currentSimulationTransform);
                    surface.GridOffsetXUnits = ComputeWindAnalysisGridCenterOffsetUnits(bestPoint.X, cellSizeUnits);
                    surface.GridOffsetYUnits = ComputeWindAnalysisGridCenterOffsetUnits(bestPoint.Y, cellSizeUnits);
                }
            }

            surface.DisplayTransform = CreateWindAnalysisGridDisplayTransform(
                surface.AnalysisTransform,
                surface.GridOffsetXUnits,
                surface.GridOffsetYUnits,
                surface.GridOffsetZUnits);
        }


        /// <summary>
        /// Returns -4 divided by the current scale. Scales at or below 1e-9 fall back to 1.0 so the
        /// division cannot blow up. For example, a scale of 2 gives -2.
        /// </summary>
        private float GetInvalidSimulationProbeCoordinate()
        {
            double safeScale = _currentScale > 1e-9 ? _currentScale : 1.0;
            return (float)(-4.0 / safeScale);
        }

        /// <summary>
        /// Sets every coordinate in the probe buffer to the invalid probe value. A null buffer is
        /// ignored.
        /// </summary>
        private void FillInvalidProbePositions(float[] positions)
        {
            if (positions == null)
            {
                return;
            }

            Array.Fill(positions, GetInvalidSimulationProbeCoordinate());
        }

        /// <summary>
        /// Values within SurfaceSunOcclusionStep of a whole number print as integers. Otherwise
        /// values of magnitude 10 or more print with no decimals, and smaller values print with one
        /// decimal. For example, 12.6 prints as "13" by either path.
        /// </summary>
        private static string FormatContinuousStatValue(float value)
        {
            if (Math.Abs(value - MathF.Round(value)) < SurfaceSunOcclusionStep)
            {
                return MathF.Round(value).ToString("0");
            }

            return Math.Abs(value) >= 10.0f
                ? value.ToString("0")
                : value.ToString("0.0");
        }

        /// <summary>
        /// Builds UTCI histogram edges from the gradient's min/max range and its stops. Each stop
        /// position is clamped to 0..1 and mapped linearly. For example, min 0, max 40 and a stop
        /// at 0.25 give an edge at 10. A null gradient, a non-finite bound, max not above min, or
        /// fewer than two distinct edges all return FALLBACK_UTCI_STATS_BREAKPOINTS.
        /// </summary>
        private static float[] GetUtciStatsBreakpoints(GradientBinding? gradient)
        {
            if (gradient is null)
            {
                return FALLBACK_UTCI_STATS_BREAKPOINTS;
            }

            double min = gradient.MinValue.CurrentValue;
            double max = gradient.MaxValue.CurrentValue;
            if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
            {
                return FALLBACK_UTCI_STATS_BREAKPOINTS;
            }

            var breakpoints = new List<float>();
            AddUtciStatsBreakpoint(breakpoints, (float)min);
            // Stops are sorted by position so the edges come out ascending. Because min is added
            // first, a stop at 0 repeats it and is dropped by the duplicate check.
            foreach (var stop in gradient.Stops.OrderBy(s => s.Position))
            {
                float normalized = Math.Clamp(stop.Position, 0f, 1f);
                if (float.IsNaN(normalized) || float.IsInfinity(normalized))
                {
                    continue;
                }

                // Interpolation is done in double and narrowed to float only for storage.
                float value = (float)(min + (max - min) * normalized);
                AddUtciStatsBreakpoint(breakpoints, value);
            }
            AddUtciStatsBreakpoint(breakpoints, (float)max);

            return breakpoints.Count >= 2 ? breakpoints.ToArray() : FALLBACK_UTCI_STATS_BREAKPOINTS;
        }

        /// <summary>
        /// Appends the value unless it lies within SurfaceSunOcclusionStep of the previous edge.
        /// Only the last edge is compared, so this relies on the values arriving in ascending
        /// order.
        /// </summary>
        private static void AddUtciStatsBreakpoint(List<float> breakpoints, float value)
        {
            if (breakpoints.Count == 0 || Math.Abs(breakpoints[breakpoints.Count - 1] - value) > SurfaceSunOcclusionStep)
            {
                breakpoints.Add(value);
            }
        }

        /// <summary>
        /// Returns the first bucket whose upper edge is above the value. Values below the first
        /// edge fall into bucket 0, and values at or above the last edge fall into the last bucket.
        /// With edges [-10,0,10,20], 5 gives bucket 1 and 25 gives bucket 2.
        /// </summary>
        private static int GetUtciStatsBucketIndex(float value, float[] breakpoints)
        {
            for (int bucket = 0; bucket < breakpoints.Length - 1; bucket++)
            {
                if (value < breakpoints[bucket + 1])
                {
                    return bucket;
                }
            }

            return breakpoints.Length - 2;
        }

        /// <summary>
        /// The last bucket is labelled open-ended as "low+" because GetUtciStatsBucketIndex also
        /// puts values above the top edge there. Other buckets read "low – high", with thin spaces
        /// around the dash.
        /// </summary>
        private static string FormatUtciStatsLabel(int bucket, float[] breakpoints)
        {
            float low = breakpoints[bucket];
            if (bucket == breakpoints.Length - 2)
            {
                return FormatContinuousStatValue(low) + "+";
            }

            float high = breakpoints[bucket + 1];
            return $"{FormatContinuousStatValue(low)}\u2009–\u2009{FormatContinuousStatValue(high)}";
        }

        /// <summary>
        /// Returns the gradient sampled to COLOR_TABLE_SIZE colours, cached per gradient instance.
        /// On the first sample, the gradient is subscribed to PropertyChanged; the HashSet Add
        /// makes that happen once per instance. Any later property change drops the cached entry,
        /// so the next call samples again. A null gradient gives an empty array.
        /// </summary>
        private Color[] CreateGradientSamples(GradientBinding? gradient)
        {
            if (gradient is null)
            {
                return Array.Empty<Color>();
            }

            lock (_gradientSampleCacheLock)
            {
                if (_gradientSampleCache.TryGetValue(gradient, out Color[]? cached) && cached is not null)
                {
                    return cached;
                }

                Color[] sampled = gradient.ToArray(COLOR_TABLE_SIZE);
                _gradientSampleCache[gradient] = sampled;

                if (_gradientSampleSubscribed.Add(gradient))
                {
                    gradient.PropertyChanged += OnGradientSampleCacheInvalidated;
                }

                return sampled;
            }
        }

        /// <summary>
        /// Runs on whatever thread raises PropertyChanged. It takes the same lock as
        /// CreateGradientSamples so removal cannot race with an insert.
        /// </summary>
        private void OnGradientSampleCacheInvalidated(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is GradientBinding gradient)
            {
                lock (_gradientSampleCacheLock)
                {
                    _gradientSampleCache.Remove(gradient);
                }
            }
        }

        /// <summary>
        /// Without trimming, the range is the whole histogram, or empty for a null histogram. With
        /// trimming, it runs from the first to the last non-zero bucket. For example, [0,3,0,5,0]
        /// gives start 1 and end 4, and the zero bucket inside the range is kept.
        /// </summary>
        private static void ResolveDisplayRange(int[] histogram, bool trimEdges, out int startIndex, out int endIndexExclusive)
        {
            startIndex = 0;
            endIndexExclusive = histogram != null ? histogram.Length : 0;
            if (!trimEdges || histogram == null || histogram.Length == 0)
            {
                return;
            }

            // Always use the first and last non-zero bucket.
            // Any colorbuckets outside the data range are cut off.
            int first = -1;
            int last = -1;

            for (int i = 0; i < histogram.Length; i++)
            {
                if (histogram[i] > 0)
                {
                    first = i;
                    break;
                }
            }

            for (int i = histogram.Length - 1; i >= 0; i--)
            {
                if (histogram[i] > 0)
                {
                    last = i;
                    break;
                }
            }

            // For an empty histogram, don't paint anything.
            if (first < 0 || last < 0)
            {
                startIndex = 0;
                endIndexExclusive = 0;
                return;
            }

            startIndex = first;
            endIndexExclusive = last + 1;
        }

        /// <summary>
        /// Maps a 0..1 value to the nearest of the sampled colours and returns it as ARGB. Missing
        /// samples return gray. With 5 samples, 0.5 maps to index round(0.5 × 4) = 2. Inputs
        /// outside 0..1 are clamped to the end colours.
        /// </summary>
        private static int SampleGradientColor(Color[] gradientSamples, float normalized)
        {
            if (gradientSamples == null || gradientSamples.Length == 0)
            {
                return Color.Gray.ToArgb();
            }

            int max = gradientSamples.Length;
            int sampleIndex = Math.Clamp(
                (int)Math.Round(Math.Clamp(normalized, 0f, 1f) * (max - 1)),
                0,
                max - 1);
            return gradientSamples[sampleIndex].ToArgb();
        }

        /// <summary>
        /// In the NEN safety display there are three buckets (0..2); otherwise there are six
        /// (0..5). Math.Round rounds halves to even, so 0.5 × 5 = 2.5 lands in bucket 2, not 3.
        /// </summary>
        private int GetComfortBucketIndex(float normalizedValue)
        {
            int maxIndex = IsNenSafetyDisplay ? 2 : 5;
            return Math.Clamp((int)Math.Round(Math.Clamp(normalizedValue, 0f, 1f) * maxIndex), 0, maxIndex);
        }

        /// <summary>
        /// Returns the normalized value at the centre of each bucket, which GetComfortBucketIndex
        /// maps back to the same bucket. For example, bucket 3 gives 0.6, and 0.6 × 5 = 3. Buckets
        /// above 4 map to 1 in the six-bucket scale.
        /// </summary>
        private float GetComfortNormalizedValue(int bucket)
        {
            if (IsNenSafetyDisplay)
            {
                return bucket / 2f;
            }

            return bucket switch
            {
                0 => 0f,
                1 => 0.2f,
                2 => 0.4f,
                3 => 0.6f,
                4 => 0.8f,
                _ => 1f
            };
        }

        /// <summary>
        /// Buckets 0 to 4 map to categories A to E. Any other index, including 5, maps to Unsafe.
        /// </summary>
        private static ComfortCategory GetComfortCategoryForBucket(int bucket)
        {
            return bucket switch
            {
                0 => ComfortCategory.A,
                1 => ComfortCategory.B,
                2 => ComfortCategory.C,
                3 => ComfortCategory.D,
                4 => ComfortCategory.E,
                _ => ComfortCategory.Unsafe
            };
        }

        /// <summary>
        /// LatestStatistics is set right away on the calling thread, so later checks such as
        /// ClearStatistics see the new value. Subscribers are only notified once the UI thread runs
        /// the queued call.
        /// </summary>
        private void PublishStatistics(AnalysisStatisticsResult? result)
        {
            LatestStatistics = result;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                NotifyStatisticsChanged(result);
            }));
        }

        /// <summary>
        /// Raises StatisticsUpdated and, when StutterTrace is on, records how long the handlers
        /// took in milliseconds. The elapsed Stopwatch ticks are converted using
        /// Stopwatch.Frequency.
        /// </summary>
        private void NotifyStatisticsChanged(AnalysisStatisticsResult? result)
        {
            long diagStart = StutterTrace.Enabled ? Stopwatch.GetTimestamp() : 0;
            StatisticsUpdated?.Invoke(this, result);
            if (StutterTrace.Enabled)
            {
                StutterTrace.Emit(
                    "stats.ui",
                    (Stopwatch.GetTimestamp() - diagStart) * 1000.0 / Stopwatch.Frequency,
                    null);
            }
        }

        /// <summary>
        /// Does nothing when statistics are already null, which avoids an extra UI-thread dispatch
        /// and event.
        /// </summary>
        private void ClearStatistics()
        {
            if (LatestStatistics is null)
            {
                return;
            }

            PublishStatistics(null);
        }

        /// <summary>
        /// Rebuilds statistics for what is currently shown. It does nothing while a stop is in
        /// progress or the manager is disabled.
        /// </summary>
        private void RefreshLiveStatistics()
        {
            if (_stopInProgress != 0 || !Enabled)
            {
                return;
            }

            AnalysisStatisticsResult? statistics = null;
            // TryEnter keeps this call from waiting on a busy solver. The refresh is rescheduled
            // instead.
            if (!Monitor.TryEnter(_solverLock))
            {
                ScheduleLiveStatisticsRefresh();
                return;
            }

            try
            {
                // When recording or replaying, statistics come from the displayed recorded frame.
                // Otherwise the live solver is used and the conduit is switched to its interop
                // texture.
                if (ShouldUseManagedSurfacePresentationLocked())
                {
                    statistics = BuildVisibleStatisticsLocked();
                    UpdateManagedPresentationLocked(_displayedFrame!);
                }
                else if (_solver is not null)
                {
                    _conduit.UseInteropTexture();
                    statistics = BuildLiveStatisticsLocked();
                }
            }
            finally
            {
                Monitor.Exit(_solverLock);
            }

            // Statistics are published only if their variant matches what the current toggles ask
            // for. If not, old statistics are cleared when no variant is requested, the solver is
            // not running, or the stored variant differs. This keeps a mismatched histogram from
            // staying on screen.
            string? variantKey = GetRequestedStatisticsVariantKey();
            if (statistics is not null &&
                variantKey is not null &&
                string.Equals(statistics.VariantKey, variantKey, StringComparison.Ordinal))
            {
                PublishStatistics(statistics);
            }
            else if (LatestStatistics is not null)
            {
                if (variantKey is null ||
                    !_isRunning ||
                    !string.Equals(LatestStatistics.VariantKey, variantKey, StringComparison.Ordinal))
                {
                    PublishStatistics(null);
                }
            }
        }

        /// <summary>
        /// Precedence: streamlines, or neither toggle active, gives no statistics. Then
        /// microclimate or UTCI, then wind comfort, then speedup versus plain velocity.
        /// </summary>
        private string? GetRequestedStatisticsVariantKey()
        {
            if (StreamlinesMode.Active || (!Toggle.Active && !MicroclimateToggle.Active))
            {
                return null;
            }

            if (MicroclimateToggle.Active || UtciMode.Active)
            {
                return UtciStatisticsVariantKey;
            }

            if (WindComfortMode.Active)
            {
                return ComfortStatisticsVariantKey;
            }

            return SpeedupMode.Active ? SpeedupStatisticsVariantKey : VelocityStatisticsVariantKey;
        }

        /// <summary>
        /// Managed presentation needs both recording mode and a frame to show. Without a displayed
        /// frame the live solver path is used.
        /// </summary>
        private bool ShouldUseManagedSurfacePresentationLocked()
        {
            return IsOfflineSurfaceRecordingModeLocked() && _displayedFrame != null;
        }

        /// <summary>
        /// UTCI is recorded only when the UTCI toggle is on and the solver itself reports UTCI
        /// mode. Otherwise comfort or velocity is used.
        /// </summary>
        private RecordedFieldKind ResolveRecordedFieldKindLocked()
        {
            if (UtciMode.Active && _solver != null && _solver.IsUtciMode)
            {
                return RecordedFieldKind.Utci;
            }

            if (WindComfortMode.Active)
            {
                return RecordedFieldKind.Comfort;
            }

            return RecordedFieldKind.Velocity;
        }

        /// <summary>
        /// Copies the solver's current surface field into a new snapshot of width × height floats.
        /// It returns null without a solver, with an empty grid, or in streamlines mode. The
        /// override forces a field kind for bakes; otherwise it follows the active modes.
        /// </summary>
        private WindFrameSnapshot? CaptureSurfaceFrameLocked(
            ulong iteration,
            double captureTimeSeconds,
            long playbackFrameIndex,
            RecordedFieldKind? fieldKindOverride = null)
        {
            if (_solver is null || _gridWidth <= 0 || _gridHeight <= 0 || StreamlinesMode.Active)
            {
                return null;
            }

            int cellCount = _gridWidth * _gridHeight;
            if (cellCount <= 0)
            {
                return null;
            }

            RecordedFieldKind captureKind = fieldKindOverride ?? ResolveRecordedFieldKindLocked();
            var values = new float[cellCount];

            // Under NEN 8100, each cell stores both the comfort and the safety category, packed
            // into one float. The frame kind is changed to match.
            if (captureKind == RecordedFieldKind.Comfort
                && GetActiveStandard() == ComfortStandard.NEN8100)
            {
                captureKind = RecordedFieldKind.NenComfortAndSafety;
                try
                {
                    _solver.SetComfortSafetyMode(false);
                    _solver.FillComfortCategoryValues(values, cellCount);

                    // The solver is switched from comfort to safety mode between the two reads, so
                    // the packed values pair both categories of the same cell.
                    _solver.SetComfortSafetyMode(true);
                    float[] safetyValues = _solver.GetComfortCategoryValues(cellCount);
                    for (int i = 0; i < cellCount; i++)
                    {
                        values[i] = NenComfortSafetyEncoding.Pack(values[i], safetyValues[i]);
                    }
                }
                finally
                {
                    // The solver's safety mode is always restored to match the current display,
                    // even if a read throws.
                    _solver.SetComfortSafetyMode(IsNenSafetyDisplay);
                }
            }
            else
            {
                FillSurfaceFieldValuesLocked(captureKind, values, cellCount);
            }

            // Capture time and playback index are clamped to be non-negative. The playback time is
            // derived from the unclamped index, but any index at or below zero gives 0 seconds.
            var frame = new WindFrameSnapshot
            {
                Iteration = iteration,
                CaptureTimeSeconds = Math.Max(0.0, captureTimeSeconds),
                PlaybackFrameIndex = Math.Max(0, playbackFrameIndex),
                PlaybackTimeSeconds = GetPlaybackTimeSecondsForFrameIndex(playbackFrameIndex),
                Kind = captureKind,
                Width = _gridWidth,
                Height = _gridHeight
            };
            frame.SetValues(values);
            return frame;
        }

        /// <summary>
        /// Renders the live solver field to pixels for the current frame. It refuses while
        /// recording, in streamlines mode, with an empty grid, or when the conduit has no analysis
        /// meshes. On any failure it returns false with empty pixels and zero size.
        /// </summary>
        private bool TryCaptureCurrentLiveSurfacePixelsLocked(out byte[] pixels, out int width, out int height)
        {
            pixels = Array.Empty<byte>();
            width = 0;
            height = 0;

            if (_solver is null ||
                _conduit is null ||
                IsRecordingCaptureModeLocked() ||
                StreamlinesMode.Active ||
                _gridWidth <= 0 ||
                _gridHeight <= 0 ||
                !_conduit.HasAnalysisMeshes)
            {
                return false;
            }

            WindFrameSnapshot? frame = CaptureSurfaceFrameLocked(_solver.GetIteration(), 0.0, 0L);
            if (frame is null)
            {
                return false;
            }

            try
            {
                pixels = CreateDisplayPixels(frame);
                if (pixels.Length == 0)
                {
                    pixels = Array.Empty<byte>();
                    return false;
                }

                width = frame.Width;
                height = frame.Height;
                return true;
            }
            finally
            {
                // The frame was captured only for this call, so its values are released once the
                // pixels are built or the build fails.
                frame.ReleaseValues();
            }
        }

        /// <summary>
        /// Builds one bake item per valid analysis surface. All items share one texture built from
        /// a single frame. microclimate forces the UTCI field. A comfort or speedup override forces
        /// comfort when comfortModeOverride is true and velocity otherwise. The whole build runs
        /// under _solverLock.
        /// </summary>
        internal List<AnalysisBakeItem> CreateBakeItems(
            bool microclimate,
            bool? comfortModeOverride = null,
            bool? speedupModeOverride = null,
            Action<AnalysisStatisticsResult?>? onStatistics = null)
        {
            lock (_solverLock)
            {
                var items = new List<AnalysisBakeItem>();
                if (_solver is null ||
                    StreamlinesMode.Active ||
                    _gridWidth <= 0 ||
                    _gridHeight <= 0 ||
                    _analysisSurfaceStates.Count == 0)
                {
                    return items;
                }

                RecordedFieldKind? fieldKindOverride = null;
                if (microclimate)
                {
                    fieldKindOverride = RecordedFieldKind.Utci;
                }
                else if (comfortModeOverride.HasValue || speedupModeOverride.HasValue)
                {
                    fieldKindOverride = comfortModeOverride.GetValueOrDefault()
                        ? RecordedFieldKind.Comfort
                        : RecordedFieldKind.Velocity;
                }

                // The displayed recorded frame is reused only when there is no override. ownsFrame
                // stays false for it so the finally block does not release values the display
                // still needs.
                WindFrameSnapshot? frame = fieldKindOverride is null && ShouldUseManagedSurfacePresentationLocked()
                    ? _displayedFrame
                    : null;
                bool ownsFrame = false;
                if (frame is null)
                {
                    frame = CaptureSurfaceFrameLocked(_solver.GetIteration(), 0.0, 0L, fieldKindOverride);
                    ownsFrame = frame is not null;
                }

                if (frame is null)
                {
                    return items;
                }

                try
                {
                    // The speedup override is passed on so velocity frames can be coloured as
                    // speedup without changing the live mode.
                    byte[] pixels = CreateDisplayPixels(frame, speedupModeOverride);
                    if (pixels.Length == 0)
                    {
                        return items;
                    }

                    if (microclimate)
                    {
                        // The shadow overlay is blended into the baked pixels only for
                        // microclimate bakes.
                        ApplyMicroclimateShadowOverlay(pixels, frame.Width, frame.Height);
                    }

                    var texture = new AnalysisBakeTexture(
                        Guid.NewGuid(),
                        pixels,
                        frame.Width,
                        frame.Height,
                        AnalysisBakePixelOrder.Rgba32);

                    for (int i = 0; i < _analysisSurfaceStates.Count; i++)
                    {
                        WindAnalysisSurfaceState surface = _analysisSurfaceStates[i];
                        if (surface?.DisplayMesh is null || !surface.DisplayMesh.IsValid)
                        {
                            continue;
                        }

                        // The display mesh is duplicated so applying DisplayTransform for the bake
                        // does not move the mesh the conduit draws.
                        Mesh mesh = surface.DisplayMesh.DuplicateMesh();
                        if (surface.DisplayTransform != Transform.Identity &&
                            surface.DisplayTransform != Transform.Unset)
                        {
                            mesh.Transform(surface.DisplayTransform);
                        }

                        items.Add(new AnalysisBakeItem(surface.Id, mesh, texture, GetBakeObjectName(microclimate)));
                    }

                    // Statistics are computed from the same frame as the texture, while the
                    // frame's values are still held. This happens before the finally block
                    // releases them.
                    if (onStatistics is not null)
                    {
                        onStatistics(BuildBakeStatistics(frame, speedupModeOverride ?? SpeedupMode.Active));
                    }

                    return items;
                }
                finally
                {
                    if (ownsFrame)
                    {
                        frame.ReleaseValues();
                    }
                }
            }
        }

        /// <summary>
        /// Chooses a histogram builder by frame kind: UTCI, comfort (including the packed NEN
        /// kind), velocity, or speedup. It returns null if the frame's values cannot be read, are
        /// shorter than the grid, or no probe inclusion mask exists for that cell count.
        /// </summary>
        private AnalysisStatisticsResult? BuildBakeStatistics(WindFrameSnapshot frame, bool speedup)
        {
            if (!TryGetResolvedFrameValuesLocked(frame, out float[] values))
            {
                return null;
            }

            int cellCount = frame.Width * frame.Height;
            if (values.Length < cellCount || !HasSurfaceProbeInclusionMask(cellCount))
            {
                return null;
            }

            if (frame.Kind == RecordedFieldKind.Utci)
            {
                return BuildUtciStatistics(
                    values,
                    cellCount,
                    UtciGradient,
                    CreateGradientSamples(UtciGradient),
                    UtciStatisticsVariantKey);
            }

            if (frame.Kind == RecordedFieldKind.Comfort || frame.Kind == RecordedFieldKind.NenComfortAndSafety)
            {
                return BuildComfortStatistics(
                    values,
                    cellCount,
                    ComfortGradient,
                    CreateGradientSamples(ComfortGradient),
                    ComfortStatisticsVariantKey);
            }

            if (!speedup)
            {
                return BuildContinuousStatistics(
                    values,
                    cellCount,
                    Gradient,
                    (float)MinVelocity.CurrentValue,
                    (float)MaxVelocity.CurrentValue,
                    1f,
                    CreateGradientSamples(Gradient),
                    VelocityStatisticsVariantKey);
            }

            // Speedup is velocity divided by inlet velocity. For example, 6 m/s with a 4 m/s inlet
            // gives 1.5. If the inlet velocity is not positive, every speedup value stays 0.
            var speedupValues = new float[cellCount];
            float inletVelocity = (float)InletVelocity.CurrentValue;
            if (inletVelocity > 0f)
            {
                for (int i = 0; i < cellCount; i++)
                {
                    speedupValues[i] = values[i] / inletVelocity;
                }
            }

            return BuildContinuousStatistics(
                speedupValues,
                cellCount,
                SpeedupGradient,
                (float)MinSpeedup.CurrentValue,
                (float)MaxSpeedup.CurrentValue,
                null,
                CreateGradientSamples(SpeedupGradient),
                SpeedupStatisticsVariantKey);
        }

        /// <summary>
        /// Blends the overlay colour into the RGB bytes in proportion to how little light each cell
        /// receives. With a shadow factor of 0.25 and an opaque overlay, the weight is 0.75, so a
        /// red byte of 200 with overlay red 0 becomes 50. Alpha bytes are left as they are. Only
        /// cells covered by the grid, the factor array and the pixel buffer are touched.
        /// </summary>
        private void ApplyMicroclimateShadowOverlay(byte[] pixels, int width, int height)
        {
            if (!MicroclimateShadowOverlay.Active || _displayShadowFactors == null || pixels == null)
            {
                return;
            }

            int count = Math.Min(width * height, Math.Min(_displayShadowFactors.Length, pixels.Length / 4));
            if (count <= 0)
            {
                return;
            }

            Color overlayColor = MicroclimateShadowOverlayColor.Color;
            float overlayR = overlayColor.R;
            float overlayG = overlayColor.G;
            float overlayB = overlayColor.B;
            float overlayAlpha = overlayColor.A / 255f;
            for (int i = 0; i < count; i++)
            {
                float weight = Math.Clamp(1f - _displayShadowFactors[i], 0f, 1f) * overlayAlpha;
                if (weight <= 0f)
                {
                    continue;
                }

                float keep = 1f - weight;
                int pixelIndex = i * 4;
                pixels[pixelIndex] = (byte)Math.Clamp(pixels[pixelIndex] * keep + overlayR * weight, 0f, 255f);
                pixels[pixelIndex + 1] = (byte)Math.Clamp(pixels[pixelIndex + 1] * keep + overlayG * weight, 0f, 255f);
                pixels[pixelIndex + 2] = (byte)Math.Clamp(pixels[pixelIndex + 2] * keep + overlayB * weight, 0f, 255f);
            }
        }

        /// <summary>
        /// Precedence matches the statistics variant: microclimate or UTCI, then comfort, then
        /// speedup. Speedup is named only outside streamlines mode.
        /// </summary>
        private string GetBakeObjectName(bool microclimate)
        {
            if (microclimate || UtciMode.Active)
            {
                return "syrarix Microclimate";
            }

            if (WindComfortMode.Active)
            {
                return "syrarix Wind Comfort";
            }

            if (SpeedupMode.Active && !StreamlinesMode.Active)
            {
                return "syrarix Wind Speedup";
            }

            return "syrarix Wind";
        }

        /// <summary>
        /// Nearest-neighbour resize of RGBA pixels, with four bytes per pixel. A null buffer,
        /// non-positive size, or a buffer length other than width × height × 4 returns an empty
        /// array. When the size is unchanged, the same array is returned rather than a copy.
        /// </summary>
        private static byte[] ResizeTexturePixelsNearest(
            byte[] sourcePixels,
            int sourceWidth,
            int sourceHeight,
            int targetWidth,
            int targetHeight)
        {
            if (sourcePixels == null ||
                sourceWidth <= 0 ||
                sourceHeight <= 0 ||
                targetWidth <= 0 ||
                targetHeight <= 0 ||
                sourcePixels.Length != sourceWidth * sourceHeight * 4)
            {
                return Array.Empty<byte>();
            }

            if (sourceWidth == targetWidth && sourceHeight == targetHeight)
            {
                return sourcePixels;
            }

            var resized = new byte[targetWidth * targetHeight * 4];
            for (int y = 0; y < targetHeight; y++)
            {
                // The product is computed in long so large sizes cannot overflow int. For example,
                // scaling 4 rows up to 8 maps target row 3 to source row 3 × 4 / 8 = 1.
                int sourceY = Math.Clamp((int)((long)y * sourceHeight / targetHeight), 0, sourceHeight - 1);
                for (int x = 0; x < targetWidth; x++)
                {
                    int sourceX = Math.Clamp((int)((long)x * sourceWidth / targetWidth), 0, sourceWidth - 1);
                    int sourceIndex = (sourceY * sourceWidth + sourceX) * 4;
                    int targetIndex = (y * targetWidth + x) * 4;
                    resized[targetIndex] = sourcePixels[sourceIndex];
                    resized[targetIndex + 1] = sourcePixels[sourceIndex + 1];
                    resized[targetIndex + 2] = sourcePixels[sourceIndex + 2];
                    resized[targetIndex + 3] = sourcePixels[sourceIndex + 3];
                }
            }

            return resized;
        }

        /// <summary>
        /// Records at most one frame per playback frame index while recording. On the first call it
        /// sets the start time, start iteration and seconds per iteration; DateTime.MinValue,
        /// ulong.MaxValue and a non-positive step mark them as unset. It returns false for a
        /// repeated iteration, or when the iteration has not yet reached the next playback frame.
        /// </summary>
        private bool TryCaptureOfflineFrameLocked(ulong currentIteration, out WindFrameSnapshot? frame)
        {
            frame = null;
            if (!IsRecordingCaptureModeLocked() || _solver is null)
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (_recordingStartTimeUtc == DateTime.MinValue)
            {
                _recordingStartTimeUtc = now;
            }

            if (_recordingStartIteration == ulong.MaxValue)
            {
                _recordingStartIteration = currentIteration;
            }

            if (_recordingSecondsPerIteration <= 0.0)
            {
                _recordingSecondsPerIteration = ResolveRecordingSecondsPerIterationLocked();
            }

            if (_recordedFrames.Count > 0 && currentIteration == _lastCapturedIteration)
            {
                return false;
            }

            long playbackFrameIndex = GetPlaybackFrameIndexForIterationLocked(currentIteration);
            if (_recordedFrames.Count > 0 && playbackFrameIndex < _nextRecordingSampleFrameIndex)
            {
                return false;
            }

            // Capture time is wall-clock time since recording started. Playback timing comes from
            // the simulated time instead.
            frame = CaptureSurfaceFrameLocked(
                currentIteration,
                (now - _recordingStartTimeUtc).TotalSeconds,
                playbackFrameIndex);
            if (frame is null)
            {
                return false;
            }

            _lastCapturedIteration = currentIteration;
            _recordedFrames.Add(frame);
            // While the user is scrubbing, the new frame is stored but the displayed frame is left
            // where the user put it.
            if (!_isScrubbing)
            {
                _displayedFrame = frame;
                _displayedTimelineFrameIndex = frame.PlaybackFrameIndex;
            }

            // Registering the frame counts its bytes against the memory budget before the next
            // sample index and the timeline are advanced.
            RegisterRecordedFrameLocked(frame);
            _nextRecordingSampleFrameIndex = frame.PlaybackFrameIndex + 1;
            UpdateTimelineBindings(frame.PlaybackTimeSeconds);
            return true;
        }

        /// <summary>
        /// Uses the solver's physical seconds per iteration. It falls back to
        /// OFFLINE_PLAYBACK_FRAME_SECONDS when there is no solver or the value is NaN, infinite or
        /// not positive.
        /// </summary>
        private double ResolveRecordingSecondsPerIterationLocked()
        {
            if (_solver is null)
            {
                return OFFLINE_PLAYBACK_FRAME_SECONDS;
            }

            double secondsPerIteration = _solver.GetPhysicalSecondsPerIteration();
            if (double.IsNaN(secondsPerIteration) || double.IsInfinity(secondsPerIteration) || secondsPerIteration <= 0.0)
            {
                return OFFLINE_PLAYBACK_FRAME_SECONDS;
            }

            return secondsPerIteration;
        }

        /// <summary>
        /// Prefers the step cached when recording started, so all frames of one recording share a
        /// time base.
        /// </summary>
        private double GetRecordingPlaybackStepSecondsLocked()
        {
            if (_recordingSecondsPerIteration > 0.0)
            {
                return _recordingSecondsPerIteration;
            }

            return ResolveRecordingSecondsPerIterationLocked();
        }

        /// <summary>
        /// Iterations at or before the start, or before recording starts, give 0 seconds. The guard
        /// also keeps the unsigned subtraction from wrapping. For example, start 100, iteration 150
        /// and 0.02 s per iteration give 1.0 s.
        /// </summary>
        private double GetSimulationTimeSecondsForIterationLocked(ulong iteration)
        {
            if (_recordingStartIteration == ulong.MaxValue || iteration <= _recordingStartIteration)
            {
                return 0.0;
            }

            return (iteration - _recordingStartIteration) * GetRecordingPlaybackStepSecondsLocked();
        }

        /// <summary>
        /// Converts simulated seconds to a frame index at OFFLINE_PLAYBACK_FRAMES_PER_SECOND. The
        /// 1e-9 nudge stops a product such as 2.9999999 from flooring down to the previous frame.
        /// </summary>
        private long GetPlaybackFrameIndexForIterationLocked(ulong iteration)
        {
            double simulationSeconds = GetSimulationTimeSecondsForIterationLocked(iteration);
            if (simulationSeconds <= 0.0)
            {
                return 0L;
            }

            return Math.Max(0L, (long)Math.Floor(simulationSeconds * OFFLINE_PLAYBACK_FRAMES_PER_SECOND + 1e-9));
        }

        /// <summary>
        /// Index zero and negative indices give 0 seconds. Other indices are spaced
        /// OFFLINE_PLAYBACK_FRAME_SECONDS apart.
        /// </summary>
        private static double GetPlaybackTimeSecondsForFrameIndex(long playbackFrameIndex)
        {
            if (playbackFrameIndex <= 0)
            {
                return 0.0;
            }

            return playbackFrameIndex * OFFLINE_PLAYBACK_FRAME_SECONDS;
        }

        /// <summary>
        /// Recording may start only once the solver's cell size has reached the requested
        /// resolution, with 1% tolerance. For example, a target of 2.0 accepts cells up to 2.02.
        /// Non-finite or non-positive values on either side mean not ready.
        /// </summary>
        private bool IsOfflineRecordingReadyLocked()
        {
            if (_solver is null)
            {
                return false;
            }

            double targetResolution = Resolution.CurrentValue;
            if (double.IsNaN(targetResolution) || double.IsInfinity(targetResolution) || targetResolution <= 0.0)
            {
                return false;
            }

            double cellSizeMeters = _solver.CellSizeMeters;
            if (double.IsNaN(cellSizeMeters) || double.IsInfinity(cellSizeMeters) || cellSizeMeters <= 0.0)
            {
                return false;
            }

            return cellSizeMeters <= targetResolution * 1.01;
        }

        /// <summary>
        /// Returns true at once if frames already exist. Otherwise it seeds the recorded
        /// presentation from the solver. Outside recording mode, or without a solver, it returns
        /// false.
        /// </summary>
        private bool EnsureOfflineRecordingStartedLocked()
        {
            if (!IsRecordingCaptureModeLocked() || _solver is null)
            {
                return false;
            }

            if (_recordedFrames.Count > 0)
            {
                return true;
            }

            return InitializeRecordedPresentationFromSolverLocked();
        }

        /// <summary>
        /// Adds the frame's bytes to the running total, then enforces the budget. The enforcement
        /// receives the new frame, the displayed frame and the newest recorded frame; entries may
        /// be null.
        /// </summary>
        private void RegisterRecordedFrameLocked(WindFrameSnapshot? frame)
        {
            if (frame is null)
            {
                return;
            }

            _recordedFrameMemoryBytes += frame.ValueByteCount;
            EnforceRecordedFrameMemoryBudgetLocked(new[]
            {
                frame,
                _displayedFrame,
                _recordedFrames.Count > 0 ? _recordedFrames[_recordedFrames.Count - 1] : null
            });

            // Enforcing the budget may change the recorded list, so unless the user is scrubbing,
            // the display is pointed again at whatever frame is now last.
            if (!_isScrubbing && _recordedFrames.Count > 0)
            {
                _displayedFrame = _recordedFrames[_recordedFrames.Count - 1];
                _displayedTimelineFrameIndex = _displayedFrame.PlaybackFrameIndex;
            }
        }
    }
}
