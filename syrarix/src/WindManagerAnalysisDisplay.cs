/*
 * Builds the hover value labels and the area-weighted statistics tables for the wind analysis
 * surface. Values come either from the recorded frame being displayed or from the running solver.
 * For statistics, the live path checks the grid, probe areas and inclusion mask, then fills the
 * shared _statsFieldBuffer from the solver. BuildSurfaceStatistics copies any input into that same
 * buffer, sets _statsFieldVariantKey, and chooses continuous, comfort or UTCI bucketing. Recorded
 * velocity frames can be swapped for a time-weighted average kept in the _recordedAverage* fields;
 * the average grows as the timeline moves forward. Small helpers cover probe masking, cell sizes
 * and grid display transforms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Statistics;
using syrarix.Data.Interfaces;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Checks run in a fixed order: a negative index, then an excluded probe, then a
        /// statistics-field label, then the displayed recorded frame, and only then the live
        /// solver. An earlier match wins, so a recorded frame hides live solver values even while
        /// the solver is running.
        /// </summary>
        private string LookupWindValueLabelAtProbeIndexLocked(int index)
        {
            if (index < 0)
                return "N/A";

            if (!IsSurfaceProbeIncluded(index))
                return GetExcludedProbeLabel(index);

            // A label from the statistics field comes before both frame and live values.
            if (TryGetStatsFieldValueLabelLocked(index, out string label))
                return label;

            if (_displayedFrame != null)
            {
                // UTCI frames are checked before the generic value fetch so they get the UTCI
                // label and are never read as speeds.
                if (UtciMode.Active && _displayedFrame.Kind == RecordedFieldKind.Utci)
                {
                    if (!TryGetResolvedFrameValuesLocked(_displayedFrame, out float[] utciValues) || index >= utciValues.Length)
                        return "N/A";

                    return FormatUtciValueLabel(utciValues[index], index);
                }

                if (!TryGetResolvedFrameValuesLocked(_displayedFrame, out float[] values) || index >= values.Length)
                    return "N/A";

                // Comfort and NEN frames are shown as bucket names, not numbers. A Comfort frame
                // under the NEN safety display resolves to all-NaN values, so it lands in the
                // "N/A" branch below.
                if (WindComfortMode.Active &&
                    (_displayedFrame.Kind == RecordedFieldKind.Comfort ||
                     _displayedFrame.Kind == RecordedFieldKind.NenComfortAndSafety))
                {
                    if (!float.IsFinite(values[index]))
                        return "N/A";

                    int bucket = GetComfortBucketIndex(values[index]);
                    return FormatComfortBucket(bucket);
                }

                float speed = values[index];
                // Speed-up is the speed divided by the inlet velocity. For example, 6 m/s with an
                // inlet of 4 m/s shows "1.50x". An inlet of zero or less shows "0.00x".
                // Streamlines mode turns the ratio off and shows plain m/s.
                if (SpeedupMode.Active && !StreamlinesMode.Active)
                {
                    float inlet = (float)InletVelocity.CurrentValue;
                    float speedup = inlet > 0f ? speed / inlet : 0f;
                    return $"{speedup:0.00}x";
                }

                return $"{speed:0.00} m/s";
            }

            // With no recorded frame, a label is only produced while the solver exists and is
            // running.
            if (_solver == null || !_isRunning)
                return "N/A";

            if (UtciMode.Active && _solver.IsUtciMode)
                return FormatUtciValueLabel(_solver.GetUtciAtIndex(index), index);

            // If no comfort label can be made, the lookup falls through to the plain or speed-up
            // velocity label.
            if (WindComfortMode.Active && TryGetComfortValueLabel(index, out string? comfortLabel))
                return comfortLabel;

            float liveSpeed = _solver.GetVelocityAtProbe(index);
            if (SpeedupMode.Active && !StreamlinesMode.Active)
            {
                float inlet = (float)InletVelocity.CurrentValue;
                float speedup = inlet > 0f ? liveSpeed / inlet : 0f;
                return $"{speedup:0.00}x";
            }

            return $"{liveSpeed:0.00} m/s";
        }

        /// <summary>
        /// The sky view factor is added only when an SVF array exists and is long enough for this
        /// probe; otherwise just the UTCI temperature is shown.
        /// </summary>
        private string FormatUtciValueLabel(float utci, int index)
        {
            float[]? svf = GetCurrentSvf();
            if (svf is null || index >= svf.Length)
                return $"{utci:0.0} °C UTCI";
            return $"{utci:0.0} °C UTCI | SVF {svf[index]:0.00}";
        }

        /// <summary>
        /// The buffer is reused between calls and only reallocated when the probe count changes, so
        /// it may still hold the previous values. A count of zero or less drops the buffer and
        /// clears the variant key.
        /// </summary>
        private void EnsureStatsFieldBuffer(int count)
        {
            if (count <= 0)
            {
                _statsFieldBuffer = null;
                _statsFieldVariantKey = string.Empty;
                return;
            }

            if (_statsFieldBuffer is null || _statsFieldBuffer.Length != count)
                _statsFieldBuffer = new float[count];
        }

        /// <summary>
        /// Preconditions for live statistics: the solver must be running, streamlines must be off,
        /// and the grid must be non-empty. There must also be a probe-area entry and a mask entry
        /// for every probe. Each failed check clears _statsFieldVariantKey before returning false.
        /// </summary>
        private bool TryPrepareSurfaceStatisticsLocked(out RecordedFieldKind kind, out int probeCount)
        {
            kind = RecordedFieldKind.Velocity;
            probeCount = 0;

            if (!_isRunning || _solver is null || StreamlinesMode.Active || _gridWidth <= 0 || _gridHeight <= 0)
            {
                _statsFieldVariantKey = string.Empty;
                return false;
            }

            // The probe count is the grid width times the height, for example 100 × 80 = 8000. A
            // non-positive product is rejected along with a probe-area array that is too short.
            probeCount = _gridWidth * _gridHeight;
            if (probeCount <= 0 || _probeAreaSqM is null || _probeAreaSqM.Length < probeCount)
            {
                _statsFieldVariantKey = string.Empty;
                return false;
            }

            // The mask is refreshed from the native probe statuses before it is checked, so the
            // inclusion test below sees the current statuses.
            RefreshSurfaceProbeMaskFromNativeStatuses(probeCount, false);

            if (!HasSurfaceProbeInclusionMask(probeCount))
            {
                _statsFieldVariantKey = string.Empty;
                return false;
            }

            kind = ResolveRecordedFieldKindLocked();
            EnsureStatsFieldBuffer(probeCount);
            // Always true after a positive probe count, because EnsureStatsFieldBuffer allocates
            // for any count above zero.
            return _statsFieldBuffer != null;
        }

        /// <summary>
        /// Writes the solver's current field into targetValues. Comfort and UTCI kinds get their
        /// own fill; every other kind, NenComfortAndSafety included, gets velocity results.
        /// </summary>
        private void FillSurfaceFieldValuesLocked(RecordedFieldKind kind, float[]? targetValues, int probeCount)
        {
            if (_solver == null || targetValues == null || probeCount <= 0)
                return;

            switch (kind)
            {
                case RecordedFieldKind.Comfort:
                    _solver.FillComfortCategoryValues(targetValues, probeCount);
                    break;
                case RecordedFieldKind.Utci:
                    _solver.FillUtciResults(targetValues, probeCount);
                    break;
                default:
                    _solver.FillVelocityResults(targetValues, probeCount);
                    break;
            }
        }

        /// <summary>
        /// Shared end stage for live and recorded statistics. It validates sizes and the mask,
        /// copies the input into _statsFieldBuffer, stamps the variant key, and dispatches on kind.
        /// Because all work happens on the buffer copy, the speed-up division further down never
        /// changes a recorded frame's array or the cached average array.
        /// </summary>
        private AnalysisStatisticsResult? BuildSurfaceStatistics(RecordedFieldKind kind, int width, int height, float[]? values)
        {
            int count = width * height;
            if (values == null ||
                count <= 0 ||
                _probeAreaSqM is null ||
                _probeAreaSqM.Length < count ||
                values.Length < count ||
                !HasSurfaceProbeInclusionMask(count))
            {
                _statsFieldVariantKey = string.Empty;
                return null;
            }

            EnsureStatsFieldBuffer(count);
            if (_statsFieldBuffer is null)
            {
                _statsFieldVariantKey = string.Empty;
                return null;
            }

            // On the live path the input already is _statsFieldBuffer, so no copy is needed.
            // Recorded values are copied in before any in-place scaling.
            if (!ReferenceEquals(values, _statsFieldBuffer))
                Array.Copy(values, _statsFieldBuffer, count);

            string variantKey = GetSurfaceStatisticsVariantKey(kind);
            _statsFieldVariantKey = variantKey;

            switch (kind)
            {
                case RecordedFieldKind.Utci:
                    return BuildUtciStatistics(_statsFieldBuffer, count, UtciGradient, CreateGradientSamples(UtciGradient), variantKey);
                case RecordedFieldKind.Comfort:
                case RecordedFieldKind.NenComfortAndSafety:
                    return BuildComfortStatistics(_statsFieldBuffer, count, ComfortGradient, CreateGradientSamples(ComfortGradient), variantKey);
                case RecordedFieldKind.Velocity:
                default:
                    // In speed-up mode every value is divided in place by the inlet velocity, for
                    // example 5 m/s over 4 m/s gives 1.25. An inlet of zero or less zeroes the
                    // whole buffer. Speed-up buckets split the legend range evenly, while plain
                    // velocity uses a fixed bucket width of 1.
                    if (SpeedupMode.Active && !StreamlinesMode.Active)
                    {
                        float inletVelocity = (float)InletVelocity.CurrentValue;
                        if (inletVelocity > 0f)
                        {
                            for (int i = 0; i < count; i++)
                                _statsFieldBuffer[i] /= inletVelocity;
                        }
                        else
                        {
                            Array.Clear(_statsFieldBuffer, 0, count);
                        }

                        return BuildContinuousStatistics(
                            _statsFieldBuffer,
                            count,
                            SpeedupGradient,
                            (float)MinSpeedup.CurrentValue,
                            (float)MaxSpeedup.CurrentValue,
                            gradientSamples: CreateGradientSamples(SpeedupGradient),
                            variantKey: variantKey);
                    }

                    return BuildContinuousStatistics(
                        _statsFieldBuffer,
                        count,
                        Gradient,
                        (float)MinVelocity.CurrentValue,
                        (float)MaxVelocity.CurrentValue,
                        1f,
                        CreateGradientSamples(Gradient),
                        variantKey);
            }
        }

        /// <summary>
        /// The comfort key depends on IsNenSafetyDisplay, so the comfort and NEN safety tables get
        /// different variant keys even though they share a frame kind.
        /// </summary>
        private string ComfortStatisticsVariantKey => IsNenSafetyDisplay
            ? "wind:nen-safety"
            : "wind:comfort";

        /// <summary>
        /// Velocity frames get the speed-up key only under the same condition that
        /// BuildSurfaceStatistics uses to divide by the inlet velocity, so the key always matches
        /// the values that were bucketed.
        /// </summary>
        private string GetSurfaceStatisticsVariantKey(RecordedFieldKind kind)
        {
            return kind switch
            {
                RecordedFieldKind.Utci => UtciStatisticsVariantKey,
                RecordedFieldKind.Comfort => ComfortStatisticsVariantKey,
                RecordedFieldKind.NenComfortAndSafety => ComfortStatisticsVariantKey,
                _ => SpeedupMode.Active && !StreamlinesMode.Active
                    ? SpeedupStatisticsVariantKey
                    : VelocityStatisticsVariantKey
            };
        }

        /// <summary>
        /// Prepare, then fill, then build. The filled buffer is passed straight into
        /// BuildSurfaceStatistics, which sees that it is the same array and skips the copy.
        /// </summary>
        private AnalysisStatisticsResult? BuildLiveStatisticsLocked()
        {
            if (!TryPrepareSurfaceStatisticsLocked(out RecordedFieldKind kind, out int probeCount))
                return null;

            FillSurfaceFieldValuesLocked(kind, _statsFieldBuffer, probeCount);
            return BuildSurfaceStatistics(kind, _gridWidth, _gridHeight, _statsFieldBuffer);
        }

        /// <summary>
        /// Uses resolved values, so NEN unpacking and recorded averaging apply to the table as they
        /// do to the hover labels.
        /// </summary>
        private AnalysisStatisticsResult? BuildRecordedStatistics(WindFrameSnapshot? frame)
        {
            if (frame is null || !TryGetResolvedFrameValuesLocked(frame, out float[] values))
                return null;

            return BuildSurfaceStatistics(frame.Kind, frame.Width, frame.Height, values);
        }

        /// <summary>
        /// A displayed recorded frame takes priority over live solver data, matching the label
        /// lookup order.
        /// </summary>
        private AnalysisStatisticsResult? BuildVisibleStatisticsLocked()
        {
            if (_displayedFrame != null)
                return BuildRecordedStatistics(_displayedFrame);

            return BuildLiveStatisticsLocked();
        }

        /// <summary>
        /// Averaging applies only to velocity frames, and only while AverageResults is on and at
        /// least one frame has been recorded.
        /// </summary>
        private bool ShouldUseRecordedAverageLocked(WindFrameSnapshot? frame)
        {
            return frame != null &&
                   AverageResults.Active &&
                   frame.Kind == RecordedFieldKind.Velocity &&
                   _recordedFrames.Count > 0;
        }

        /// <summary>
        /// Returns the later of the displayed timeline index and the frame's own playback index, so
        /// the result is never before the frame. For example, displayed 12 with frame 10 gives 12,
        /// and displayed 5 with frame 10 gives 10. A null frame gives -1.
        /// </summary>
        private long GetDisplayedTimelineFrameIndexLocked(WindFrameSnapshot frame)
        {
            if (frame == null)
                return -1;

            return _displayedTimelineFrameIndex >= frame.PlaybackFrameIndex
                ? _displayedTimelineFrameIndex
                : frame.PlaybackFrameIndex;
        }

        /// <summary>
        /// An accumulated index of -1 makes the next accumulation start at timeline index 0. The -1
        /// sizes and zero weight force a rebuild on the next averaged lookup.
        /// </summary>
        private void ResetRecordedAverageCacheLocked()
        {
            _recordedAverageAccumulator = null;
            _recordedAverageValues = null;
            _recordedAverageAccumulatedTimelineFrameIndex = -1L;
            _recordedAverageTotalWeight = 0L;
            _recordedAverageWidth = -1;
            _recordedAverageHeight = -1;
            _recordedAverageKind = RecordedFieldKind.Velocity;
        }

        /// <summary>
        /// Resolves what a frame should show. NEN frames are unpacked into the comfort or the
        /// safety component. A Comfort frame under the safety display becomes all NaN. Averaged
        /// velocity frames return the cached time-weighted mean. Any other frame returns its raw
        /// values.
        /// </summary>
        private bool TryGetResolvedFrameValuesLocked(WindFrameSnapshot? frame, out float[] values)
        {
            values = Array.Empty<float>();
            if (frame is null)
                return false;

            // A new array is allocated on every call. Each packed value is decoded into the
            // component picked by IsNenSafetyDisplay.
            if (frame.Kind == RecordedFieldKind.NenComfortAndSafety)
            {
                if (!TryGetFrameValuesLocked(frame, out float[] packed))
                    return false;

                values = new float[packed.Length];
                for (int i = 0; i < packed.Length; i++)
                    values[i] = Core.Weather.NenComfortSafetyEncoding.Unpack(packed[i], IsNenSafetyDisplay);
                return true;
            }

            // The frame holds no safety data, so every probe is NaN. Labels then read "N/A" and
            // the statistics skip every probe and return null.
            if (frame.Kind == RecordedFieldKind.Comfort && IsNenSafetyDisplay)
            {
                values = new float[frame.ValueCount];
                Array.Fill(values, float.NaN);
                return true;
            }

            if (!ShouldUseRecordedAverageLocked(frame))
                return TryGetFrameValuesLocked(frame, out values);

            long displayedTimelineFrameIndex = GetDisplayedTimelineFrameIndexLocked(frame);
            if (displayedTimelineFrameIndex < frame.PlaybackFrameIndex)
                displayedTimelineFrameIndex = frame.PlaybackFrameIndex;

            int count = frame.ValueCount;
            if (count <= 0)
                return false;

            // The running sums are rebuilt from scratch when they are missing, when the grid size
            // or kind changes, or when the timeline has moved back before the last accumulated
            // index. Moving forward reuses the sums and only adds the new timeline range.
            if (_recordedAverageAccumulator == null ||
                _recordedAverageValues == null ||
                _recordedAverageWidth != frame.Width ||
                _recordedAverageHeight != frame.Height ||
                _recordedAverageKind != frame.Kind ||
                _recordedAverageAccumulatedTimelineFrameIndex > displayedTimelineFrameIndex)
            {
                _recordedAverageAccumulator = new float[count];
                _recordedAverageValues = new float[count];
                _recordedAverageAccumulatedTimelineFrameIndex = -1L;
                _recordedAverageTotalWeight = 0L;
                _recordedAverageWidth = frame.Width;
                _recordedAverageHeight = frame.Height;
                _recordedAverageKind = frame.Kind;
            }

            long holdUntilExclusive;
            // Each recorded frame is treated as held until the next recorded frame starts, and its
            // values are weighted by how many timeline indices it covers. Take frames at playback
            // 0, 4 and 10, with the lookup returning the frame at or before the index, and a
            // displayed index of 6. Frame 0 gets weight 4 (indices 0–3) and frame 4 gets weight 3
            // (indices 4–6), for a total of 7. A later call at index 9 then adds frame 4 with
            // weight 3 for indices 7–9.
            for (long nextTimelineFrameIndex = _recordedAverageAccumulatedTimelineFrameIndex + 1;
                 nextTimelineFrameIndex <= displayedTimelineFrameIndex;
                 nextTimelineFrameIndex = holdUntilExclusive)
            {
                int recordedFrameIndex = FindRecordedFrameIndexAtOrBeforeLocked(nextTimelineFrameIndex);
                // A failed lookup ends the loop. The accumulated index is still moved to the
                // displayed index afterwards.
                if (recordedFrameIndex < 0 || recordedFrameIndex >= _recordedFrames.Count)
                    break;

                WindFrameSnapshot recordedSample = _recordedFrames[recordedFrameIndex];
                // The last recorded frame is held through the displayed index.
                long nextRecordedTimelineFrameIndex = recordedFrameIndex + 1 < _recordedFrames.Count
                    ? _recordedFrames[recordedFrameIndex + 1].PlaybackFrameIndex
                    : displayedTimelineFrameIndex + 1L;
                holdUntilExclusive = Math.Min(
                    displayedTimelineFrameIndex + 1L,
                    nextRecordedTimelineFrameIndex);
                long holdFrameCount = holdUntilExclusive - nextTimelineFrameIndex;
                if (holdFrameCount <= 0L)
                    break;

                // A frame whose value count differs from the displayed frame makes the whole
                // resolution fail.
                if (!TryGetFrameValuesLocked(recordedSample, out float[] recordedValues) || recordedValues.Length != count)
                    return false;

                for (int i = 0; i < count; i++)
                    _recordedAverageAccumulator[i] += recordedValues[i] * holdFrameCount;

                _recordedAverageTotalWeight += holdFrameCount;
            }

            _recordedAverageAccumulatedTimelineFrameIndex = displayedTimelineFrameIndex;
            // Without any accumulated weight, the raw values of the displayed frame are returned
            // instead.
            if (_recordedAverageTotalWeight <= 0L)
                return TryGetFrameValuesLocked(frame, out values);

            for (int i = 0; i < count; i++)
                _recordedAverageValues[i] = _recordedAverageAccumulator[i] / _recordedAverageTotalWeight;

            // The cached average array is returned as-is and is overwritten by the next averaged
            // lookup. BuildSurfaceStatistics copies it before scaling, so the cache is never
            // modified by statistics.
            values = _recordedAverageValues;
            return true;
        }

        /// <summary>
        /// Summed probe areas are multiplied by this factor. It is the square of the
        /// metre-to-model-unit scale, so a millimetre model gives 1000² = 1,000,000. With no active
        /// document, metres are assumed and the factor is 1.
        /// </summary>
        private static double GetStatisticsAreaScale()
        {
            double linearScale = RhinoMath.UnitScale(
                UnitSystem.Meters,
                RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters);
            return linearScale * linearScale;
        }

        /// <summary>
        /// Two passes over the probes. The first totals the count and area of included, finite,
        /// positive-area probes with the legend filter ignored; that area is the denominator for
        /// every percentage. The second pass bins only the probes that pass the filter.
        /// </summary>
        private AnalysisStatisticsResult? BuildContinuousStatistics(
            float[] values,
            int count,
            GradientBinding gradient,
            float legendMin,
            float legendMax,
            float? fixedBucketWidth = null,
            Color[]? gradientSamples = null,
            string? variantKey = null)
        {
            if (values == null || count <= 0)
                return null;

            int totalProbeCount = 0;
            double totalProbeArea = 0.0;
            for (int i = 0; i < count; i++)
            {
                if (!IsSurfaceProbeIncluded(i))
                    continue;

                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value))
                    continue;

                float probeArea = i < _probeAreaSqM!.Length ? _probeAreaSqM[i] : 0f;
                if (probeArea <= 0f)
                    continue;

                totalProbeCount++;
                totalProbeArea += probeArea;
            }

            if (totalProbeCount == 0 || totalProbeArea <= 0.0)
                return null;

            // Despite its name, range holds the upper bound of the legend. If legendMax is not
            // above legendMin, the bound becomes legendMin + 1.
            float range = legendMax > legendMin ? legendMax : legendMin + 1f;
            float rangeMin = legendMin;
            float bucketWidth;
            int bucketCount;

            // Fixed-width buckets are aligned to multiples of the width. With min 0.3, max 7.2 and
            // width 1, the range becomes 0 to 8 with 8 buckets.
            if (fixedBucketWidth.HasValue && fixedBucketWidth.Value > 0f)
            {
                bucketWidth = fixedBucketWidth.Value;
                rangeMin = MathF.Floor(legendMin / bucketWidth) * bucketWidth;
                float alignedRangeMax = MathF.Ceiling(range / bucketWidth) * bucketWidth;
                if (alignedRangeMax <= rangeMin)
                    alignedRangeMax = rangeMin + bucketWidth;

                bucketCount = Math.Max(1, (int)MathF.Ceiling((alignedRangeMax - rangeMin) / bucketWidth));
            }
            else
            {
                // Without a fixed width, the legend span is split into
                // CONTINUOUS_STATS_BUCKET_COUNT equal buckets.
                bucketCount = CONTINUOUS_STATS_BUCKET_COUNT;
                bucketWidth = (range - legendMin) / bucketCount;
            }

            int[] localCounts = new int[bucketCount];
            double[] localAreas = new double[bucketCount];
            double filteredProbeArea = 0.0;
            bool hasFilter = gradient.IsFilterActive;
            for (int i = 0; i < count; i++)
            {
                if (!IsSurfaceProbeIncluded(i))
                    continue;

                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value))
                    continue;
                if (hasFilter && !gradient.IsValueInFilter(value))
                    continue;

                float probeArea = i < _probeAreaSqM!.Length ? _probeAreaSqM[i] : 0f;
                if (probeArea <= 0f)
                    continue;

                // Values outside the range are clamped into the first or last bucket, so values
                // past the legend still count toward the end rows.
                int bucket = Math.Clamp((int)Math.Floor((value - rangeMin) / bucketWidth), 0, bucketCount - 1);
                localCounts[bucket]++;
                localAreas[bucket] += probeArea;
                filteredProbeArea += probeArea;
            }

            // ResolveDisplayRange picks the buckets to show. The loops below treat the result as
            // start-inclusive and end-exclusive.
            ResolveDisplayRange(localCounts, hasFilter, out int displayStart, out int displayEnd);

            double areaScale = GetStatisticsAreaScale();
            var statistics = new List<AnalysisStatistic>(Math.Max(1, displayEnd - displayStart) + 1);
            double maxDisplayedArea = 0.0;
            for (int i = displayStart; i < displayEnd; i++)
                maxDisplayedArea = Math.Max(maxDisplayedArea, localAreas[i]);

            double displayedTotalArea = 0.0;
            for (int i = displayStart; i < displayEnd; i++)
            {
                double area = localAreas[i];
                displayedTotalArea += area;
                // The percentage is this bucket's area over the unfiltered total area, scaled by
                // SurfaceFlowlineSpeedPercentMax. With a filter active, the shown rows can
                // therefore add up to less than the full scale.
                double percent = totalProbeArea > 0.0 ? SurfaceFlowlineSpeedPercentMax * area / totalProbeArea : 0.0;
                // Coverage is relative to the largest shown bucket, so that bucket gets 1.0.
                double fullCoverage = maxDisplayedArea > 0.0 ? area / maxDisplayedArea : 0.0;
                float bucketStart = rangeMin + bucketWidth * i;
                float bucketEnd = bucketStart + bucketWidth;
                // Aligned buckets can reach past the legend, so the bucket centre is clamped
                // before normalising for the colour. In the 0–8 example with a legend of 0.3–7.2,
                // the last centre 7.5 clamps to 7.2 and samples the colour at 1.0.
                float bucketCenter = Math.Clamp(bucketStart + bucketWidth * 0.5f, legendMin, range);
                float normalizedBucket = (bucketCenter - legendMin) / (range - legendMin);
                statistics.Add(new AnalysisStatistic(
                    FormatContinuousStatValue(bucketStart) + "\u2009–\u2009" + FormatContinuousStatValue(bucketEnd),
                    area * areaScale,
                    percent,
                    fullCoverage,
                    SampleGradientColor(gradientSamples, normalizedBucket)));
            }

            // The Total row's area is the sum of the shown buckets. Its percentage is the filtered
            // area over the full unfiltered area.
            double totalPercent = totalProbeArea > 0.0 ? SurfaceFlowlineSpeedPercentMax * filteredProbeArea / totalProbeArea : 0.0;
            statistics.Add(new AnalysisStatistic("Total", displayedTotalArea * areaScale, totalPercent, 0.0, 0, isTotalRow: true));

            string? emptyFilterMessage = hasFilter
                ? "Legend filter active. Percentages still refer to the full model."
                : null;

            return new AnalysisStatisticsResult(
                statistics.AsReadOnly(), localCounts, totalProbeCount, bucketCount, emptyFilterMessage, variantKey);
        }

        /// <summary>
        /// Comfort values fall into 3 buckets under the NEN safety display and 6 otherwise. Totals
        /// are counted before the filter check, so percentages are still relative to every valid
        /// probe.
        /// </summary>
        private AnalysisStatisticsResult? BuildComfortStatistics(float[] values, int count, GradientBinding gradient, Color[]? gradientSamples, string? variantKey = null)
        {
            if (values == null || count <= 0)
                return null;

            // The bucket count must match the range of GetComfortBucketIndex for the current
            // display mode, because that index is used directly into these arrays.
            int bucketCount = IsNenSafetyDisplay ? 3 : 6;
            int[] localCounts = new int[bucketCount];
            double[] localAreas = new double[bucketCount];
            int totalProbeCount = 0;
            double totalProbeArea = 0.0;
            double filteredProbeArea = 0.0;
            bool hasFilter = gradient.IsFilterActive;

            for (int i = 0; i < count; i++)
            {
                if (!IsSurfaceProbeIncluded(i))
                    continue;

                float comfortValue = values[i];
                if (float.IsNaN(comfortValue) || float.IsInfinity(comfortValue))
                    continue;

                float probeArea = i < _probeAreaSqM!.Length ? _probeAreaSqM[i] : 0f;
                if (probeArea <= 0f)
                    continue;

                totalProbeCount++;
                totalProbeArea += probeArea;

                if (hasFilter && !gradient.IsValueInFilter(comfortValue))
                    continue;

                int bucket = GetComfortBucketIndex(comfortValue);
                localCounts[bucket]++;
                localAreas[bucket] += probeArea;
                filteredProbeArea += probeArea;
            }

            if (totalProbeCount == 0 || totalProbeArea <= 0.0)
                return null;

            ResolveDisplayRange(localCounts, hasFilter, out int displayStart, out int displayEnd);

            double areaScale = GetStatisticsAreaScale();
            var statistics = new List<AnalysisStatistic>(Math.Max(1, displayEnd - displayStart) + 1);
            double maxDisplayedArea = 0.0;
            for (int i = displayStart; i < displayEnd; i++)
                maxDisplayedArea = Math.Max(maxDisplayedArea, localAreas[i]);

            double displayedTotalArea = 0.0;
            for (int i = displayStart; i < displayEnd; i++)
            {
                double area = localAreas[i];
                displayedTotalArea += area;
                double percent = totalProbeArea > 0.0 ? SurfaceFlowlineSpeedPercentMax * area / totalProbeArea : 0.0;
                double fullCoverage = maxDisplayedArea > 0.0 ? area / maxDisplayedArea : 0.0;
                statistics.Add(new AnalysisStatistic(
                    FormatComfortBucket(i),
                    area * areaScale,
                    percent,
                    fullCoverage,
                    SampleGradientColor(gradientSamples, GetComfortNormalizedValue(i))));
            }

            double totalPercent = totalProbeArea > 0.0 ? SurfaceFlowlineSpeedPercentMax * filteredProbeArea / totalProbeArea : 0.0;
            statistics.Add(new AnalysisStatistic("Total", displayedTotalArea * areaScale, totalPercent, 0.0, 0, isTotalRow: true));

            string? emptyFilterMessage = hasFilter
                ? "Legend filter active. Percentages still refer to the full model."
                : null;

            return new AnalysisStatisticsResult(
                statistics.AsReadOnly(), localCounts, totalProbeCount, bucketCount, emptyFilterMessage, variantKey);
        }

        /// <summary>
        /// UTCI buckets come from the gradient's breakpoints, giving one bucket fewer than there
        /// are breakpoints. The population minimum and maximum are tracked before filtering and are
        /// reported next to a trimmed range.
        /// </summary>
        private AnalysisStatisticsResult? BuildUtciStatistics(float[] values, int count, GradientBinding gradient, Color[]? gradientSamples, string? variantKey = null)
        {
            if (values == null || count <= 0)
                return null;

            float[] breakpoints = GetUtciStatsBreakpoints(gradient);
            int bucketCount = breakpoints.Length - 1;

            int[] localCounts = new int[bucketCount];
            double[] localAreas = new double[bucketCount];
            int totalProbeCount = 0;
            double totalProbeArea = 0.0;
            double filteredProbeArea = 0.0;
            float populationMin = float.MaxValue;
            float populationMax = float.MinValue;
            bool hasFilter = gradient.IsFilterActive;

            for (int i = 0; i < count; i++)
            {
                if (!IsSurfaceProbeIncluded(i))
                    continue;

                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value))
                    continue;

                float probeArea = i < _probeAreaSqM!.Length ? _probeAreaSqM[i] : 0f;
                if (probeArea <= 0f)
                    continue;

                totalProbeCount++;
                totalProbeArea += probeArea;
                if (value < populationMin) populationMin = value;
                if (value > populationMax) populationMax = value;

                if (hasFilter && !gradient.IsValueInFilter(value))
                    continue;

                int bucket = GetUtciStatsBucketIndex(value, breakpoints);
                localCounts[bucket]++;
                localAreas[bucket] += probeArea;
                filteredProbeArea += probeArea;
            }

            if (totalProbeCount == 0 || totalProbeArea <= 0.0)
                return null;

            ResolveDisplayRange(localCounts, hasFilter, out int displayStart, out int displayEnd);

            double areaScale = GetStatisticsAreaScale();
            var statistics = new List<AnalysisStatistic>(Math.Max(1, displayEnd - displayStart) + 1);
            double maxDisplayedArea = 0.0;
            for (int i = displayStart; i < displayEnd; i++)
                maxDisplayedArea = Math.Max(maxDisplayedArea, localAreas[i]);

            // Bucket colours are normalised against the gradient's own bounds, not the
            // breakpoints. An empty or inverted bound gets a span of 1.
            double gradMin = gradient.MinValue.CurrentValue;
            double gradMax = gradient.MaxValue.CurrentValue;
            if (gradMax <= gradMin) gradMax = gradMin + 1.0;

            double displayedTotalArea = 0.0;
            for (int i = displayStart; i < displayEnd; i++)
            {
                double area = localAreas[i];
                displayedTotalArea += area;
                double percent = totalProbeArea > 0.0 ? SurfaceFlowlineSpeedPercentMax * area / totalProbeArea : 0.0;
                double fullCoverage = maxDisplayedArea > 0.0 ? area / maxDisplayedArea : 0.0;
                float bucketMin = breakpoints[i];
                float bucketMax = breakpoints[i + 1];
                float bucketCenter = (bucketMin + bucketMax) * 0.5f;
                float normalizedBucket = (float)((bucketCenter - gradMin) / (gradMax - gradMin));

                statistics.Add(new AnalysisStatistic(
                    FormatUtciStatsLabel(i, breakpoints),
                    area * areaScale,
                    percent,
                    fullCoverage,
                    SampleGradientColor(gradientSamples, normalizedBucket)));
            }

            double totalPercent = totalProbeArea > 0.0 ? SurfaceFlowlineSpeedPercentMax * filteredProbeArea / totalProbeArea : 0.0;
            statistics.Add(new AnalysisStatistic("Total", displayedTotalArea * areaScale, totalPercent, 0.0, 0, isTotalRow: true));

            string? emptyFilterMessage = hasFilter
                ? "Legend filter active. Percentages still refer to the full model."
                : null;

            // The trimmed range uses the unfiltered population and the full area, so the legend
            // filter does not affect it.
            var (trimmedMin, trimmedMax) = GetUtciTrimmedRange(values, count, populationMin, populationMax, totalProbeArea);

            return new AnalysisStatisticsResult(
                statistics.AsReadOnly(), localCounts, totalProbeCount, bucketCount, emptyFilterMessage, variantKey,
                minValue: populationMin,
                maxValue: populationMax,
                trimmedMinValue: trimmedMin,
                trimmedMaxValue: trimmedMax);
        }

        /// <summary>
        /// Builds an area histogram with bins about 0.05 wide, capped at 20000 bins. For example,
        /// min 10 and max 30 give ceil(20 / 0.05) + 1 = 401 bins, each 0.05 wide. The range is then
        /// trimmed inward from both ends by UtciRangeTrimFraction of the population area. The
        /// returned values are bin start values.
        /// </summary>
        private (double trimmedMin, double trimmedMax) GetUtciTrimmedRange(
            float[] values, int count, float min, float max, double populationArea)
        {
            // Also catches NaN bounds and a population with a single value, which are returned
            // untrimmed.
            if (!(max > min) || populationArea <= 0)
                return (min, max);

            int binCount = Math.Min(20000, (int)Math.Ceiling((max - min) / 0.05) + 1);
            double binWidth = (max - min) / Math.Max(1, binCount - 1);
            var bins = new double[binCount];

            for (int i = 0; i < count; i++)
            {
                if (!IsSurfaceProbeIncluded(i))
                    continue;

                float value = values[i];
                if (float.IsNaN(value) || float.IsInfinity(value))
                    continue;

                float probeArea = i < _probeAreaSqM!.Length ? _probeAreaSqM[i] : 0f;
                if (probeArea <= 0f)
                    continue;

                int bin = Math.Clamp((int)((value - min) / binWidth), 0, binCount - 1);
                bins[bin] += probeArea;
            }

            // The area to cut from each end is a fraction of the total population area.
            double trimArea = populationArea * UtciRangeTrimFraction;

            int lo = 0;
            double lowAcc = 0;
            while (lo < binCount - 1 && (lowAcc += bins[lo]) <= trimArea) lo++;

            int hi = binCount - 1;
            double highAcc = 0;
            while (hi > lo && (highAcc += bins[hi]) <= trimArea) hi--;

            return (min + lo * binWidth, min + hi * binWidth);
        }

        /// <summary>
        /// A probe counts as included when there is no mask, or when its index lies outside the
        /// mask. Only an explicit false entry excludes it.
        /// </summary>
        private bool IsSurfaceProbeIncluded(int index)
        {
            return _surfaceProbeMask is null ||
                   index < 0 ||
                   index >= _surfaceProbeMask.Length ||
                   _surfaceProbeMask[index];
        }

        /// <summary>
        /// Statistics need a mask that covers every probe. A partial mask or a zero count is
        /// rejected here, even though IsSurfaceProbeIncluded would treat the missing entries as
        /// included.
        /// </summary>
        private bool HasSurfaceProbeInclusionMask(int count)
        {
            return _surfaceProbeMask is not null &&
                   count > 0 &&
                   _surfaceProbeMask.Length >= count;
        }

        /// <summary>
        /// A refinement level of -1 marks that no mask has been built.
        /// </summary>
        private void ClearSurfaceProbeMasks()
        {
            _surfaceProbeMask = null;
            _surfaceRasterProbeMask = null;
            _probeDomainStatusBuffer = null;
            _surfaceProbeMaskRefinementLevel = -1;
        }

        /// <summary>
        /// An invalid point is always excluded. Without a simulation cylinder, every valid point is
        /// included. Otherwise the point must lie inside the cylinder's radius and height, each
        /// widened by the document's absolute tolerance, or a small fixed fallback when there is no
        /// document.
        /// </summary>
        private bool ShouldIncludeProbeAtWorldPoint(Point3d point)
        {
            if (!point.IsValid || !TryGetSimulationCylinder(out Point3d center, out double radiusU, out double minZ, out double maxZ))
                return point.IsValid;

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 2.3283064365386963E-10;
            double r = radiusU + Math.Max(0.0, tol);
            double dx = point.X - center.X;
            double dy = point.Y - center.Y;

            return dx * dx + dy * dy <= r * r &&
                   point.Z >= minZ - tol &&
                   point.Z <= maxZ + tol;
        }

        /// <summary>
        /// Order of preference: the inverse of _currentScale when it is positive (a scale of 2
        /// gives 0.5 units), then the solver's cell size converted from metres to model units, then
        /// 1.
        /// </summary>
        private double GetCurrentWindCellSizeUnits()
        {
            if (_currentScale > 1e-9)
                return 1.0 / _currentScale;

            if (_solver != null)
            {
                double modelScale = RhinoDoc.ActiveDoc != null ? RhinoMath.MetersPerUnit(RhinoDoc.ActiveDoc.ModelUnitSystem) : 1.0;
                if (modelScale > 0.0)
                    return _solver.CellSizeMeters / modelScale;
            }

            return 1.0;
        }

        /// <summary>
        /// A valid Resolution setting takes priority and is converted from metres to model units,
        /// so 0.5 m in a centimetre model gives 50. Otherwise the current wind cell size is used,
        /// and an invalid value gives 0.
        /// </summary>
        private double GetWindLatticeCellSizeUnits(RhinoDoc doc)
        {
            double unitScale = doc != null ? RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) : 1.0;
            double latticeResolution = Resolution != null ? Resolution.CurrentValue : 0.0;
            if (latticeResolution > 0.0 &&
                RhinoMath.IsValidDouble(latticeResolution) &&
                unitScale > 0.0)
            {
                return latticeResolution * unitScale;
            }

            double cellSizeUnits = GetCurrentWindCellSizeUnits();
            if (cellSizeUnits <= 0.0 || !RhinoMath.IsValidDouble(cellSizeUnits))
                return 0.0;

            return cellSizeUnits;
        }

        /// <summary>
        /// The sampled height is the domain height minus one lattice cell, but never less than half
        /// the domain. With minZ 0, maxZ 20 and a cell of 2, the height is 18 with its centre at 9.
        /// A cell of 15 gives max(5, 10) = 10, centred at 5.
        /// </summary>
        private void GetVerticalSectionSpan(RhinoDoc doc, double minZ, double maxZ, out double sampledHeight, out double sampledCenterZ)
        {
            double domainHeight = maxZ - minZ;
            double latticeCellSize = GetWindLatticeCellSizeUnits(doc);
            sampledHeight = Math.Max(domainHeight - latticeCellSize, domainHeight * 0.5);
            sampledCenterZ = minZ + sampledHeight * 0.5;
        }

        /// <summary>
        /// With zero offsets, the overload below returns the analysis transform unchanged, or the
        /// identity if it is unset.
        /// </summary>
        private Transform CreateWindAnalysisGridDisplayTransform(Transform analysisTransform)
        {
            return CreateWindAnalysisGridDisplayTransform(analysisTransform, 0.0, 0.0, 0.0);
        }

        /// <summary>
        /// The offset is given in simulation coordinates. Both the origin and the offset point are
        /// mapped through the inverse simulation transform, and their difference gives the offset
        /// in analysis space. The resulting translation is applied after the base transform.
        /// Near-zero offsets, or a simulation transform that cannot be inverted, return the base
        /// transform unchanged.
        /// </summary>
        private Transform CreateWindAnalysisGridDisplayTransform(
            Transform analysisTransform,
            double offsetXUnits,
            double offsetYUnits,
            double offsetZUnits)
        {
            Transform baseTransform = analysisTransform == Transform.Unset ? Transform.Identity : analysisTransform;
            var hasOffset =
                Math.Abs(offsetXUnits) > 2.3283064365386963E-10 ||
                Math.Abs(offsetYUnits) > 2.3283064365386963E-10 ||
                Math.Abs(offsetZUnits) > 2.3283064365386963E-10;

            if (!hasOffset || !_currentSimulationTransform.TryGetInverse(out Transform inverseSimulationTransform))
                return baseTransform;

            var originInSimulation = Point3d.Origin;
            var offsetPointInSimulation = new Point3d(offsetXUnits, offsetYUnits, offsetZUnits);
            originInSimulation.Transform(inverseSimulationTransform);
            offsetPointInSimulation.Transform(inverseSimulationTransform);

            // Taking the difference of two mapped points cancels the translation part of the
            // inverse, so only its rotation and scale act on the offset.
            Vector3d offsetInAnalysis = offsetPointInSimulation - originInSimulation;
            if (offsetInAnalysis.SquareLength <= 5.421010862427522E-20)
                return baseTransform;

            return Transform.Translation(offsetInAnalysis) * baseTransform;
        }

        /// <summary>
        /// Returns the shift that moves a coordinate to the centre of the lattice cell that holds
        /// it, in the range (-0.5, 0.5] cells. For a coordinate of 7.3 with cells of 2, the cell
        /// index is 3.65, so the shift is 0.5 - 0.65 = -0.15 cells, or -0.3 units, landing on 7.0.
        /// Invalid input or a non-positive cell size gives 0.
        /// </summary>
        private static double ComputeWindAnalysisGridCenterOffsetUnits(double simulationCoordinate, double cellSizeUnits)
        {
            if (!RhinoMath.IsValidDouble(simulationCoordinate) ||
                !RhinoMath.IsValidDouble(cellSizeUnits) ||
                cellSizeUnits <= 0.0)
            {
                return 0.0;
            }

            double cellIndex = simulationCoordinate / cellSizeUnits;
            double fractionalCell = cellIndex - Math.Floor(cellIndex);
            double centerOffsetCells = 0.5 - fractionalCell;
            // These checks keep the shift inside (-0.5, 0.5] cells even when floating-point
            // rounding lands the fraction on an edge.
            if (centerOffsetCells <= -0.5)
                centerOffsetCells += 1.0;
            else if (centerOffsetCells > 0.5)
                centerOffsetCells -= 1.0;

            if (Math.Abs(centerOffsetCells) <= 1e-9)
                return 0.0;

            return centerOffsetCells * cellSizeUnits;
        }
    }
}
