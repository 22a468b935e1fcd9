/*
 * Runs a seasonal sunlight analysis one day at a time and records each day's colours for every
 * analysis mesh, so a timeline slider can replay them; it also renders the shadow map for a
 * viewport. PerformSeasonalAnalysis lists the dates in the range and builds each day's sun
 * vectors, or energy-weighted directions in energy mode. It traces each day's chunk into
 * cumulative latent maps and appends cloned pixel arrays to _daySnapshots and _dayBackSnapshots;
 * when the loop completes, it publishes the gathered vectors, colours and statistics. The timeline
 * handler and ProcessPendingScrubRestore replay those lists on the UI thread, merging fast slider
 * moves through _pendingScrubDayIndex and the _scrubRestoreQueued flag. UpdateViewShadows renders
 * either straight into a registered GL texture or into CPU buffers that are repacked into a
 * combined texture.
 */
using System;
using System.Collections.Generic;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using System.Drawing;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Render.ChangeQueue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using syrarix.Data;
using syrarix.Core;
using syrarix.Data.Interfaces;
using System.Threading;
using System.Linq;
using syrarix.Core.Geometry;
using syrarix.UI;

namespace syrarix
{
    using Vector3f = syrarix.Core.Geometry.Vector3f;
    internal partial class SunlightManager : AnalysisManager, ISunlightManager
    {
        /// <summary>Returns sun vectors filtered to the dual-color gradient range. Also counts how many of the filtered vectors are in the morning (before noon).</summary>
        private Vector3f[] GetFilteredDualColorDirections(out int filteredMorningCount)
        {
            // FilterStart and FilterEnd act as fractions of the ordered sun vector array, so the
            // slice kept is proportional to its length rather than to clock time.
            double fStart = DualColorGradient.FilterStart.CurrentValue;
            double fEnd = DualColorGradient.FilterEnd.CurrentValue;
            int n = _sunVectors.Length;
            // A range within 0.001 of both ends skips the copy, so callers get the same
            // _sunVectors instance and the stored morning count instead of a new array.
            if (fStart <= 0.001 && fEnd >= 0.999)
            {
                filteredMorningCount = _numMorningDirections;
                return _sunVectors;
            }
            // Example: with n = 200, fStart = 0.25 and fEnd = 0.6, left is 50 and right is 120,
            // which keeps indices 50 to 119.
            int left = (int)(fStart * n);
            int right = (int)(fEnd * n);
            // The clamps keep left in [0, n] and right in [left, n]. Out-of-range or inverted
            // filters therefore give a zero count instead of a negative one.
            left = Math.Max(0, Math.Min(left, n));
            right = Math.Max(left, Math.Min(right, n));
            int count = right - left;
            if (count <= 0) { filteredMorningCount = 0; return Array.Empty<Vector3f>(); }

            var filtered = new Vector3f[count];
            // The morning count computed next is the overlap of [left, right) with [0,
            // _numMorningDirections). For left 50, right 120 and 80 morning vectors it is min(80,
            // 120) - 50 = 30; a slice that starts after the last morning vector gets max(0,
            // negative) = 0.
            Array.Copy(_sunVectors, left, filtered, 0, count);
            // Morning vectors occupy indices [0 .. _numMorningDirections-1] in the sorted sun vectors.
            filteredMorningCount = Math.Max(0, Math.Min(_numMorningDirections, right) - left);
            return filtered;
        }

        /// <summary>
        /// Computes a "nice" rounded maximum such that maxValue / numIntervals
        /// yields a human-readable per-step value.
        /// </summary>
        private static double ComputeNiceSeasonalMax(double maxValue, int numIntervals)
        {
            // For invalid input the result is max(1, maxValue): 1 when maxValue is zero or
            // negative, and maxValue unchanged when only numIntervals is invalid.
            if (maxValue <= 0 || numIntervals <= 0) return Math.Max(1.0, maxValue);
            double raw = maxValue / numIntervals; // desired per-step value
            // magnitude is the power of ten at or below raw, so normalized falls in [1, 10).
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw))); // order of magnitude
            double normalized = raw / magnitude; // 1.0–9.99
            double niceStep;
            // The per-step value is rounded up to 1, 2, 5 or 10 times magnitude. Example: maxValue
            // 730 over 5 intervals gives raw 146, magnitude 100, normalized 1.46, step 200, and
            // the method returns 1000.
            if (normalized <= 1.0) niceStep = magnitude;
            else if (normalized <= 2.0) niceStep = 2.0 * magnitude;
            else if (normalized <= 5.0) niceStep = 5.0 * magnitude;
            else niceStep = 10.0 * magnitude;
            // Every branch rounds the step up, so the returned maximum is at least maxValue and
            // divides evenly into numIntervals steps.
            return niceStep * numIntervals;
        }

        /// <summary>
        /// Returns every calendar day from the start date to the end date, both included, dated in
        /// SolarDateYear after the month and day inputs are normalized. An end date earlier than
        /// the start wraps into the next year: Nov 30 to Feb 1 yields 1 + 31 + 31 + 1 = 64 entries,
        /// and equal dates yield one entry.
        /// </summary>
        private static List<(int month, int day)> EnumerateDays(int startMonth, int startDay, int endMonth, int endDay)
        {
            var days = new List<(int month, int day)>();
            int year = SolarDateYear;
            startMonth = NormalizeMonth(startMonth);
            endMonth = NormalizeMonth(endMonth);
            startDay = NormalizeDay(startDay, startMonth);
            endDay = NormalizeDay(endDay, endMonth);
            DateTime start = new DateTime(year, startMonth, startDay);
            DateTime end = new DateTime(year, endMonth, endDay);
            // Without moving the end date into the following year, a range that crosses New Year
            // would produce an empty list.
            if (end < start)
                end = end.AddYears(1);
            for (DateTime d = start; d <= end; d = d.AddDays(1))
            {
                days.Add((d.Month, d.Day));
            }
            return days;
        }

        /// <summary>
        /// generation marks which run this is. ShouldContinueAnalysis and
        /// ShouldContinueSeasonalAnalysis are checked before, during and after each day, so a newer
        /// generation, cancellation or rerun request ends the loop with restarting set instead of
        /// finishing.
        /// </summary>
        private void PerformSeasonalAnalysis(ObjectManagementEventArgs data, int generation)
        {
            // A paused run stays idle until a resume is requested; a resume request passes through
            // to continue the analysis.
            if (_seasonalAnalysisPaused && !_seasonalResumeRequested)
                return;
            // Without an explicit start request no tracing happens. Statistics are only cleared
            // when the cached meshes no longer match the current seasonal statistics source.
            if (!_seasonalAnalysisStartRequested)
            {
                if (!HasCurrentSeasonalStatisticsSource(AnalysisMeshesCache))
                    ClearStatisticsAndInvalidate();
                return;
            }

            if (!ShouldContinueAnalysis(generation)) return;
            // This call owns the token source. It is registered with JobCancellationManager and
            // published in _seasonalAnalysisCts so stop or pause paths can cancel it; the finally
            // blocks stop it, unpublish it and dispose it.
            var cts = new CancellationTokenSource();
            try
            {
                // The resume request is captured here because the request flags are cleared a few
                // lines below.
                bool continueFromCheckpoint = _seasonalResumeRequested;
                int resumeStartIndex = Math.Max(0, _seasonalResumeStartIndex);
                _seasonalAnalysisStopRequested = false;
                _seasonalAnalysisPauseRequested = false;
                _seasonalAnalysisInProgress = true;
                _seasonalAnalysisCts = cts;
                _seasonalResumeRequested = false;
                _seasonalAnalysisStartRequested = false;
                JobCancellationManager.Register(cts);
                try
                {
                    // Lets the UI settle, bounded by the 140 timeout, before the heavy work. The
                    // token can cut the wait short.
                    AnalysisViewportUpdateScheduler.WaitForUiIdleOrTimeout(cts.Token, 140);
                    if (!ShouldContinueSeasonalAnalysis(generation, cts.Token)) return;
                    double lat = SyrarixData.GlobalSettings.LocTime.Location.Item1;
                    double lon = SyrarixData.GlobalSettings.LocTime.Location.Item2;
                    int startHour = (int)StartHour.CurrentValue;
                    int endHour = (int)EndHour.CurrentValue;
                    int minuteStep = (int)TemporalResolution.CurrentValue;
                    int sky = (int)SkyCondition.CurrentValue;
                    GetSeasonStartDateParts(out int startMonth, out int startDay);
                    GetEndDateParts(out int endMonth, out int endDay);
                    // The day list drives the loop, the snapshot list capacity and the progress
                    // percentage. An empty list ends the run before any shared state is replaced.
                    var days = EnumerateDays(startMonth, startDay, endMonth, endDay);
                    if (days.Count == 0) return;
                    // The input signature is stored with the recording so that
                    // IsSeasonalRecordingCurrent can later reject playback once the settings
                    // change.
                    _seasonalRecordingSignature = GetSeasonalInputSignature();
                    bool continuingSnapshots = continueFromCheckpoint && _daySnapshots != null &&
                        _dayBackSnapshots != null && _daySnapshots.Count > 0 && resumeStartIndex > 0 && resumeStartIndex <= days.Count;
                    if (!continuingSnapshots)
                        resumeStartIndex = 0;
                    else
                    {
                        continuingSnapshots = false;
                        resumeStartIndex = 0;
                    }

                    bool isE = EnergyMode.Active;
                    // unitsPerDay is the expected number of directions per day: a 10-minute step
                    // gives 1440 / 10 = 144, plus TregenzaSkyPatchCount in energy mode. A step of
                    // zero or below is treated as 1.
                    int unitsPerDay = isE
                        ? Math.Max(1, 1440 / Math.Max(1, minuteStep)) + TregenzaSkyPatchCount
                        : Math.Max(1, 1440 / Math.Max(1, minuteStep));
                    // A total stored by an earlier run is reused, clamped to [1, int.MaxValue];
                    // otherwise it is estimated as days × unitsPerDay, e.g. 92 × 144 = 13,248. It
                    // sizes the vector lists, the hours colour table and the render stride.
                    int totalV = _seasonalTotalVectors > 0
                        ? (int)Math.Min(int.MaxValue, Math.Max(1L, _seasonalTotalVectors))
                        : Math.Max(1, days.Count * unitsPerDay);

                    double niceMaxHours = MaxSeasonalHours.CurrentValue;
                    double niceMaxEnergy = isE ? MaxSeasonalEnergy.CurrentValue : 0.0;
                    // With an automatic range, the hours ceiling is days ×
                    // SeasonalBaselineHoursPerDay rounded up to the binding's increment. In energy
                    // mode the energy ceiling comes from ComputeMaxAnnualWindowEnergy over the
                    // same dates, hours, step and sky.
                    if (_seasonalRangeIsAuto)
                    {
                        niceMaxHours = RoundUpToBindingIncrement(
                            days.Count * SeasonalBaselineHoursPerDay,
                            MaxSeasonalHours);
                        if (isE)
                        {
                            niceMaxEnergy = RoundUpToBindingIncrement(
                                ComputeMaxAnnualWindowEnergy(lat, lon, days.Count, startHour, endHour, minuteStep, sky),
                                MaxSeasonalEnergy);
                        }
                    }

                    // The ranges are stored before the UI hop below so UpdateSeasonalRangeUI shows
                    // this run's values.
                    _seasonalMaxHours = niceMaxHours;
                    _seasonalMaxEnergy = niceMaxEnergy;
                    _seasonalTotalVectors = totalV;

                    // Update UI
                    RhinoApp.InvokeOnUiThread(() => UpdateSeasonalRangeUI());
                    // This check runs after the UI hop so that a cancel issued in the meantime
                    // stops the run before progress is shown.
                    if (!ShouldContinueSeasonalAnalysis(generation, cts.Token)) return;
                    RhinoApp.InvokeOnUiThread(() => UpdateSeasonalProgressOnly());

                    int lastPct = 0;
                    // The stops are sorted once here because GenerateHoursColors walks them in
                    // position order and stops at the first one beyond t.
                    var gSorted = Gradient.Stops.OrderBy(s => s.Position).ToList();
                    double gStart = Gradient.FilterStart.CurrentValue, gEnd = Gradient.FilterEnd.CurrentValue;
                    var eSorted = isE ? EnergyGradient.Stops.OrderBy(s => s.Position).ToList() : null;
                    double eStart = isE ? EnergyGradient.FilterStart.CurrentValue : 0.0;
                    double eEnd = isE ? EnergyGradient.FilterEnd.CurrentValue : 1.0;

                    // A fresh run starts new snapshot lists with capacity for one entry per day
                    // and resets the paused and completed flags. The other branch trims snapshots
                    // recorded past the resume index.
                    if (!continuingSnapshots)
                    {
                        _daySnapshots = new List<byte[][]>(days.Count);
                        _dayBackSnapshots = new List<byte[][]>(days.Count);
                        _seasonalAnalysisPaused = false;
                        _seasonalAnalysisCompleted = false;
                    }
                    else
                    {
                        if (_daySnapshots.Count > resumeStartIndex)
                            _daySnapshots.RemoveRange(resumeStartIndex, _daySnapshots.Count - resumeStartIndex);
                        if (_dayBackSnapshots.Count > resumeStartIndex)
                            _dayBackSnapshots.RemoveRange(resumeStartIndex, _dayBackSnapshots.Count - resumeStartIndex);
                    }

                    // Setting _lastDisplayedDayIndex to -1 ensures that the next timeline change
                    // restores a snapshot even when it lands on day 0.
                    _isScrubbing = false;
                    _lastDisplayedDayIndex = -1;

                    // Hide playback controls and update slider max during analysis.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        UpdateSeasonalPlaybackState();
                        bool resumable = days.Count > resumeStartIndex;
                        // _isLiveFollowing is set only while the slider is changed from code, so
                        // TimelinePosition_PropertyChanged ignores these changes.
                        _isLiveFollowing = true;
                        // With resumeStartIndex at 0 and at least one day, resumable is true and
                        // MaxValue becomes max(0, -1) = 0. The slider therefore stays pinned at
                        // day 0 while recording.
                        TimelinePosition.MaxValue = resumable
                            ? Math.Max(0, resumeStartIndex - 1)
                            : Math.Max(0, days.Count - 1);
                        TimelinePosition.CurrentValue = 0;
                        _isLiveFollowing = false;
                    });

                    // allVectors keeps every day's directions for the final result, while
                    // chunkVectors below holds only the directions still to be traced.
                    var allVectors = new List<Vector3f>(totalV);
                    var allEnergyWeights = isE ? new List<float>(totalV) : null;
                    double totalEnergy = 0;
                    AnalysisMesh[] analysisMeshes = AnalysisMeshesCache;
                    // Back faces are traced only for two-sided meshes and only while
                    // DoubleSidedAnalysis is active; otherwise old back results are cleared so
                    // they are not shown.
                    AnalysisMesh[] twoSidedMeshes = DoubleSidedAnalysis.Active ? GetTwoSidedMeshes(analysisMeshes) : Array.Empty<AnalysisMesh>();
                    if (!DoubleSidedAnalysis.Active)
                        ClearBackResults(analysisMeshes);
                    // If the units multiplier cannot be obtained, the run returns early, and the
                    // finally block still clears the in-progress state and the token source.
                    if (!TryGetActiveUnitsMultiplier(out var unitsMultiplier))
                        return;
                    // incrStride is the number of days between important frames, which get a
                    // longer UI wait and update lastRenderedDayIndex. Counting starts at
                    // resumeStartIndex - 1.
                    int incrStride = ComputeSeasonalRenderStride(days.Count, totalV, analysisMeshes);
                    int lastRenderedDayIndex = resumeStartIndex - 1;

                    byte[][] lastSnapshot = continuingSnapshots && _daySnapshots != null && _daySnapshots.Count > 0
                        ? _daySnapshots[_daySnapshots.Count - 1] : null;
                    byte[][] lastBackSnapshot = continuingSnapshots && _dayBackSnapshots != null && _dayBackSnapshots.Count > 0
                        ? _dayBackSnapshots[Math.Min(_dayBackSnapshots.Count - 1, _daySnapshots.Count - 1)] : null;

                    // The energy table uses a fixed LUT size scaled to niceMaxEnergy. The hours
                    // table has one entry for each possible count of hits, from 0 to totalV, hence
                    // totalV + 1 entries.
                    _colors = isE
                        ? GenerateEnergyValueColors(EnergyColorLutSize, niceMaxEnergy, eSorted!, eStart, eEnd)
                        : GenerateHoursColors(Math.Max(1, totalV + 1), minuteStep, niceMaxHours, gSorted, gStart, gEnd);

                    // The cumulative maps are zeroed before the first chunk because each chunk
                    // adds into them.
                    ClearCumulativeLatentMaps(analysisMeshes, twoSidedMeshes.Length > 0);
                    RefreshConduitEnabled();

                    // Identify Energy mode for seasonal analysis
                    bool energyMode = isE;

                    // The initial capacity is the average number of directions per day, so a
                    // typical day fits without the list growing.
                    var chunkVectors = new List<Vector3f>(Math.Max(1, totalV / Math.Max(1, days.Count)));
                    var chunkWeights = energyMode ? new List<float>(chunkVectors.Capacity) : null;

                    // Traces the sun directions gathered since the last call, adds them to the
                    // cumulative maps, colours them and records the day's images. False once the
                    // run is cancelled or superseded.
                    bool AddChunkAndCaptureSnapshots(int dayIndex, bool importantFrame)
                    {
                        // The chunk buffers are copied and cleared before tracing so the next day
                        // starts empty even when this call returns false.
                        var chunk = chunkVectors.ToArray();
                        float[] weights = energyMode ? chunkWeights!.ToArray() : null;
                        chunkVectors.Clear();
                        chunkWeights?.Clear();
                        // Front sides of all meshes are traced first, then the back sides of
                        // two-sided meshes with the same directions and weights.
                        TraceSeasonalChunk(analysisMeshes, false, chunk, weights, unitsMultiplier, (float)niceMaxEnergy);
                        if (twoSidedMeshes.Length > 0)
                            TraceSeasonalChunk(twoSidedMeshes, true, chunk, weights, unitsMultiplier, (float)niceMaxEnergy);
                        // This check runs after the expensive trace and before anything is
                        // recorded, so a superseded run adds no snapshot for the day.
                        if (!ShouldContinueSeasonalAnalysis(generation, cts.Token))
                            return false;
                        RecolorSeasonalPreviewFromLatents(analysisMeshes, twoSidedMeshes.Length > 0);
                        // Each entry holds one cloned pixel array per mesh, in the same order as
                        // analysisMeshes, with null for meshes that have no pixels. Cloning keeps
                        // recorded days separate from the mesh's live pixel array; the back list
                        // stores null for meshes without back results.
                        _daySnapshots.Add(analysisMeshes.Select(m => (byte[])m?.BitmapPixels?.Clone()).ToArray());
                        _dayBackSnapshots.Add(analysisMeshes.Select(m => m is not null && m.HasBackResults ? (byte[])m.BackBitmapPixels?.Clone() : null).ToArray());
                        if (importantFrame)
                            lastRenderedDayIndex = dayIndex;
                        // Important frames wait up to 24 and other days up to 6 before the UI
                        // recolours for this day.
                        AnalysisViewportUpdateScheduler.WaitForUiIdleOrTimeout(cts.Token, importantFrame ? 24 : 6);
                        RhinoApp.InvokeOnUiThread(() => UpdateSeasonalColorsForDay(dayIndex));
                        return ShouldContinueSeasonalAnalysis(generation, cts.Token);
                    }

                    bool restarting = false;
                    for (int i = 0; i < days.Count; i++)
                    {
                        if (!ShouldContinueSeasonalAnalysis(generation, cts.Token))
                        {
                            restarting = true;
                            break;
                        }
                        // _needsRerun is read under _lock. A pending rerun ends the loop the same
                        // way a cancellation does, as a restart.
                        lock (_lock)
                        {
                            if (_needsRerun)
                            {
                                restarting = true;
                                break;
                            }
                        }

                        var (m, d) = days[i];
                        if (isE)
                        {
                            // In energy mode the series is limited to the start and end hours
                            // (fullDay: false) and brings weights and total energy along with the
                            // directions. The hours mode passes 0, 0 for the hour arguments and
                            // discards the out value.
                            var series = GenerateProjectSunEnergySeries(lat, lon, m, d, startHour, endHour, minuteStep, sky, fullDay: false);
                            allVectors.AddRange(series.Vectors);
                            allEnergyWeights!.AddRange(series.Weights);
                            chunkVectors.AddRange(series.Vectors);
                            chunkWeights!.AddRange(series.Weights);
                            totalEnergy += series.TotalEnergy;
                        }
                        else
                        {
                            var vecs = GenerateProjectSunVectors(lat, lon, m, d, 0, 0, out _, minuteStep);
                            allVectors.AddRange(vecs);
                            chunkVectors.AddRange(vecs);
                        }

                        // A day is important when it is the first day, the last day, or incrStride
                        // days after the last important one. With stride 7 from day 0 that gives
                        // days 0, 7, 14 and so on, plus the final day.
                        bool isImportantFrame = i == resumeStartIndex || i == days.Count - 1 || (i - lastRenderedDayIndex) >= incrStride;

                        // A day that yields no directions is neither traced nor recorded, so
                        // _daySnapshots can end up with fewer entries than there are days.
                        if (chunkVectors.Count > 0)
                        {
                            if (!AddChunkAndCaptureSnapshots(i, isImportantFrame))
                            {
                                restarting = true;
                                break;
                            }
                        }
                        if (!ShouldContinueSeasonalAnalysis(generation, cts.Token))
                        {
                            restarting = true;
                            break;
                        }

                        // Integer percent: with 92 days, day index 0 gives 1% and index 91 gives
                        // 100%. Progress is posted only when the percentage rises, so there are at
                        // most 100 UI posts per run.
                        var currentPct = Math.Min(100, (i + 1) * 100 / days.Count);
                        if (currentPct > lastPct)
                        {
                            lastPct = currentPct;
                            int capturedI = i;
                            RhinoApp.InvokeOnUiThread(() => UpdateSeasonalProgress(capturedI));
                        }

                        if (lastSnapshot != null)
                        {
                            if (!ShouldContinueSeasonalAnalysis(generation, cts.Token) ||
                                _daySnapshots == null || _dayBackSnapshots == null)
                            {
                                restarting = true;
                                break;
                            }
                            _daySnapshots.Add(lastSnapshot);
                            _dayBackSnapshots.Add(lastBackSnapshot);
                            AnalysisViewportUpdateScheduler.WaitForUiIdleOrTimeout(cts.Token, isImportantFrame ? 24 : 6);
                            int capturedDay = i;
                            RhinoApp.InvokeOnUiThread(() => UpdateSeasonalColorsForDay(capturedDay));
                        }
                    }

                    // Whether the loop finished or was interrupted, any recorded days keep a copy
                    // of the final latent maps and directions, so the stored result matches the
                    // last snapshot. The result colours are built from the same ranges and stops.
                    if (_daySnapshots != null && _daySnapshots.Count > 0)
                    {
                        var latentCache = new float[analysisMeshes.Length][];
                        var backLatentCache = new float[analysisMeshes.Length][];
                        for (int rm = 0; rm < analysisMeshes.Length; rm++)
                        {
                            var am = analysisMeshes[rm];
                            latentCache[rm] = am?.LatentMap != null ? (float[])am.LatentMap.Clone() : null;
                            backLatentCache[rm] = am != null && am.HasBackResults && am.BackLatentMap != null ? (float[])am.BackLatentMap.Clone() : null;
                        }
                        var snapshotVecs = allVectors.ToArray();
                        float[] snapshotWeights = isE && allEnergyWeights != null ? allEnergyWeights.ToArray() : null;
                        if (isE && snapshotWeights != null)
                        {
                            // Energy mode merges the directions and their weights together in one
                            // call, so both arrays are replaced as a pair and their lengths stay
                            // matched.
                            var compact = CompactWeightedEnergyDirections(snapshotVecs, snapshotWeights);
                            snapshotVecs = compact.Directions;
                            snapshotWeights = compact.Weights;
                        }
                        _seasonalLatentCache = latentCache;
                        _seasonalBackLatentCache = backLatentCache;
                        _seasonalResultSunVectors = snapshotVecs;
                        _seasonalResultEnergyWeights = snapshotWeights;
                        _seasonalResultEnergy = isE ? totalEnergy : 0.0;
                        _seasonalResultColors = isE
                            ? GenerateEnergyValueColors(EnergyColorLutSize, niceMaxEnergy, eSorted!, eStart, eEnd)
                            : GenerateHoursColors(snapshotVecs.Length + 1, minuteStep, niceMaxHours, gSorted, gStart, gEnd);
                    }

                    // Only a run that was not interrupted publishes _sunVectors, weights, colours
                    // and statistics, and clears the pending update flags.
                    if (!restarting)
                    {
                        _seasonalAnalysisCompleted = true;
                        _seasonalAnalysisPaused = false;
                        _sunVectors = allVectors.ToArray();
                        _sunEnergyWeights = isE && allEnergyWeights != null ? allEnergyWeights.ToArray() : null;
                        if (isE && _sunEnergyWeights != null)
                        {
                            var compact = CompactWeightedEnergyDirections(_sunVectors, _sunEnergyWeights);
                            _sunVectors = compact.Directions;
                            _sunEnergyWeights = compact.Weights;
                        }
                        _totalClearSkyEnergy = isE ? totalEnergy : 0.0;
                        if (isE)
                            _colors = GenerateEnergyValueColors(EnergyColorLutSize, niceMaxEnergy, eSorted!, eStart, eEnd);
                        else
                        {
                            // Hours colours cover counts from 0 to N: 2,000 vectors give 2,001
                            // colours, and an empty list still gets 2.
                            int colorCount = Math.Max(1, _sunVectors.Length) + 1;
                            _colors = GenerateHoursColors(colorCount, minuteStep, niceMaxHours, gSorted, gStart, gEnd);
                        }

                        _pendingSunVectorsUpdate = false;
                        _pendingColorsUpdate = false;
                        ComputeStatisticsNow();
                    }
                    else
                    {
                        // An interruption caused by a pause request marks the run paused and keeps
                        // the recorded snapshots; any other interruption only marks the run
                        // incomplete.
                        if (_seasonalAnalysisPauseRequested)
                        {
                            _seasonalAnalysisCompleted = false;
                            _seasonalAnalysisPaused = true;
                            return;
                        }
                        else
                        {
                            _seasonalAnalysisCompleted = false;
                        }
                    }
                }
                finally
                {
                    // This runs on every exit path. _seasonalAnalysisCts is cleared only if it
                    // still refers to this run's source, so a newer run's source is left in place.
                    _seasonalAnalysisInProgress = false;
                    if (!_isDisposed) RhinoApp.InvokeOnUiThread(RefreshPropertiesAsync);
                    JobCancellationManager.Stop(cts);
                    if (ReferenceEquals(_seasonalAnalysisCts, cts))
                        _seasonalAnalysisCts = null;
                }
            }
            finally { cts.Dispose(); }
        }

        /// <summary>
        /// Resamples a LUT to the requested count by picking the nearest lower entry.
        /// </summary>
        private static Color[] ResampleColors(Color[] lut, int colorCount)
        {
            // Picks the nearest lower entry. A 256-entry LUT resampled to 5 gives t = 0, 0.25,
            // 0.5, 0.75, 1 and indices 0, 63, 127, 191, 255; a count of 1 returns only lut[0].
            var result = new Color[colorCount];
            int lutMax = lut.Length - 1;
            for (int i = 0; i < colorCount; i++)
            {
                float t = colorCount > 1 ? (float)i / (colorCount - 1) : 0;
                int idx = Math.Min((int)(t * lutMax), lutMax);
                result[i] = lut[idx];
            }
            return result;
        }

        /// <summary>
        /// This overload reads and sorts the current gradient's stops and filter range itself.
        /// </summary>
        private Color[] GenerateHoursColors(int colorCount, int minuteStep, double maxHours)
        {
            var sorted = Gradient.Stops.OrderBy(s => s.Position).ToList();
            return GenerateHoursColors(colorCount, minuteStep, maxHours, sorted, Gradient.FilterStart.CurrentValue, Gradient.FilterEnd.CurrentValue);
        }

        /// <summary>
        /// Entry i stands for i sun vectors of minuteStep minutes each. With minuteStep 15, i = 10
        /// is 2.5 hours, and with maxHours 10 that gives t = 0.25; hours above maxHours clamp to t
        /// = 1, and a maxHours of 0 or below maps everything to t = 0.
        /// </summary>
        private Color[] GenerateHoursColors(int colorCount, int minuteStep, double maxHours, List<GradientStop> sortedStops, double filterStart, double filterEnd)
        {
            var cols = new Color[colorCount];
            // Entries outside [filterStart, filterEnd] get _mutedColor, but only when the filter
            // is narrower than the full range by more than 0.001 at either end.
            bool hasFilter = filterStart > 0.001 || filterEnd < 0.999;
            // Stepped lookup: the colour is taken from the last of the first Count - 1 stops whose
            // Position is at or below t, or from stop 0 when t is below them all. Stops at 0, 0.5
            // and 1 with t = 0.7 give the 0.5 stop's colour. At least one stop is required.
            int stopCount = sortedStops.Count - 1;
            for (int i = 0; i < colorCount; i++)
            {
                double hours = (double)i * minuteStep / 60.0;
                double t = maxHours > 0 ? Math.Min(hours / maxHours, 1.0) : 0;
                if (hasFilter && (t < filterStart || t > filterEnd)) { cols[i] = _mutedColor; continue; }
                float ft = (float)t;
                Color color = sortedStops[0].Color;
                for (int j = 0; j < stopCount; j++)
                {
                    if (ft < sortedStops[j].Position) break;
                    color = sortedStops[j].Color;
                }
                cols[i] = color;
            }
            return cols;
        }

        /// <summary>
        /// Returns false without rendering when the manager is disabled, the size is not positive,
        /// cameraToClip has fewer than 16 values, or the frustum, camera frame or units multiplier
        /// is unavailable. A render size of 0 falls back to the viewport size.
        /// </summary>
        public unsafe bool UpdateViewShadows(RhinoDoc doc, RhinoViewport viewport, float[] cameraToClip,
            int renderWidth = 0, int renderHeight = 0, bool drawEdges = true)
        {
            if (!Enabled) return false;
            int width = renderWidth > 0 ? renderWidth : viewport.Size.Width;
            int height = renderHeight > 0 ? renderHeight : viewport.Size.Height;
            if (width <= 0 || height <= 0) return false;
            if (cameraToClip == null || cameraToClip.Length < 16) return false;
            if (!viewport.GetFrustum(out double left, out double right, out double bottom, out double top,
                out double nearValue, out double farValue)) return false;
            if (!viewport.GetCameraFrame(out Rhino.Geometry.Plane cameraPlane)) return false;
            if (!TryGetUnitsMultiplier(doc, out float unitsMultiplier)) return false;

            // The position goes through the scene conversion, while the axes are converted
            // directly because they are directions.
            Vector3f cameraPosition = ToSceneCoreVectorf(cameraPlane.Origin);
            Vector3f cameraXAxis = cameraPlane.XAxis.ToCoreVectorf();
            Vector3f cameraYAxis = cameraPlane.YAxis.ToCoreVectorf();
            Vector3f cameraZAxis = cameraPlane.ZAxis.ToCoreVectorf();
            bool isParallelProjection = viewport.IsParallelProjection;

            // An all-zero sun vector means no vectors have been generated yet, so they are built
            // before rendering.
            if (_sunVector.X == 0 && _sunVector.Y == 0 && _sunVector.Z == 0)
                GenerateSunVectors();
            SyncPendingShadowTargets();
            SyncShadowAnalysisReceivers();
            // _shadowLock covers the buffer fields and the render call, so the buffers are not
            // replaced while the renderer writes into them.
            lock (_shadowLock)
            {
                int shadowColor = NeutralColor.Color.ToArgb();
                int outlineColor = drawEdges ? unchecked((int)0xFF646464) : 0;
                float wrapMargin = 0.94f;
                // Up to 8 active clip planes are flattened to 4 floats each. When there are none,
                // the values are null and the count is 0.
                float[] shadowArgs = GetShadowClipPlaneValues(doc, viewport);
                int shadowArgsCount = shadowArgs != null ? shadowArgs.Length / 4 : 0;
                int pixelCount = width * height;
                // When interop is available, the renderer writes into the registered GL texture.
                // The CPU buffers are dropped and null pointers are passed instead.
                if (TryEnsureShadowInterop(width, height))
                {
                    _shadowPixelBuffer = null;
                    _shadowDepthBuffer = null;
                    _shadowCombinedBuffer = null;
                    OptixManager.RenderShadowMap(
                        cameraPosition, cameraXAxis, cameraYAxis, cameraZAxis,
                        left, right, bottom, top, nearValue, isParallelProjection,
                        cameraToClip, _sunVector, IntPtr.Zero, IntPtr.Zero,
                        width, height,
                        ShadowColor.Color.ToArgb(), SelectedShadowColor.Color.ToArgb(),
                        unitsMultiplier, DoubleSidedAnalysis.Active,
                        shadowColor, outlineColor, wrapMargin, shadowArgs, shadowArgsCount,
                        FocusShadowAddedOnly.Active);
                }
                else
                {
                    // The CPU fallback needs 4 bytes and one depth float per pixel; the buffers
                    // are reallocated only when the size changes. 1920 × 1080 needs 8,294,400
                    // bytes and 2,073,600 floats.
                    int byteSize = pixelCount * 4;
                    if (_shadowPixelBuffer == null || _shadowPixelBuffer.Length != byteSize)
                        _shadowPixelBuffer = new byte[byteSize];
                    if (_shadowDepthBuffer == null || _shadowDepthBuffer.Length != pixelCount)
                        _shadowDepthBuffer = new float[pixelCount];

                    // fixed pins both arrays so the garbage collector cannot move them while the
                    // native renderer writes through the raw pointers.
                    fixed (byte* pPtr = _shadowPixelBuffer)
                    fixed (float* dPtr = _shadowDepthBuffer)
                    {
                        OptixManager.RenderShadowMap(
                            cameraPosition, cameraXAxis, cameraYAxis, cameraZAxis,
                            left, right, bottom, top, nearValue, isParallelProjection,
                            cameraToClip, _sunVector, (IntPtr)pPtr, (IntPtr)dPtr,
                            width, height,
                            ShadowColor.Color.ToArgb(), SelectedShadowColor.Color.ToArgb(),
                            unitsMultiplier, DoubleSidedAnalysis.Active,
                            shadowColor, outlineColor, wrapMargin, shadowArgs, shadowArgsCount,
                            FocusShadowAddedOnly.Active);
                    }

                    // Combine BGRA byte pixels with float depth into [R, G, B, depth] for OpenGL
                    int floatCount = pixelCount * 4;
                    // The combined buffer holds 4 floats per pixel and is likewise reallocated
                    // only when its length changes.
                    if (_shadowCombinedBuffer == null || _shadowCombinedBuffer.Length != floatCount)
                        _shadowCombinedBuffer = new float[floatCount];
                    fixed (byte* pp = _shadowPixelBuffer)
                    fixed (float* dp = _shadowDepthBuffer)
                    fixed (float* cb = _shadowCombinedBuffer)
                    {
                        for (int i = 0; i < pixelCount; i++)
                        {
                            // Source bytes are BGRA, so bytes 2, 1 and 0 become R, G and B, the
                            // alpha byte is dropped, and depth fills the fourth slot. Colour
                            // values stay in 0 to 255 as floats.
                            int bi = i * 4;
                            cb[bi + 0] = pp[bi + 2];
                            cb[bi + 1] = pp[bi + 1];
                            cb[bi + 2] = pp[bi + 0];
                            cb[bi + 3] = dp[i];
                        }
                    }
                    ShadowMapBuffers.UpdateCombinedTexture(_shadowCombinedBuffer, width, height);
                }
            }

            // Create VBO once on main thread
            if (ShadowMapBuffers.VboVertices == 0)
            {
                // The four corners span -1 to 1 on both axes at z = 0, which gives a quad covering
                // the whole view. It is created only while VboVertices is 0.
                var corners = new Point3d[]
                {
                    new Point3d(-1, -1, 0),
                    new Point3d(1, -1, 0),
                    new Point3d(1, 1, 0),
                    new Point3d(-1, 1, 0)
                };
                ShadowMapBuffers.CreateQuad(corners);
            }

            return true;
        }

        /// <summary>
        /// Once registration fails, _shadowInteropUnavailable stays set and each later call
        /// releases any registration and returns false, so rendering stays on the CPU path.
        /// </summary>
        private bool TryEnsureShadowInterop(int width, int height)
        {
            if (_shadowInteropUnavailable)
            {
                ReleaseShadowInterop();
                return false;
            }

            // Registration is redone when the texture was recreated, was never registered, or the
            // size changed. A texture id of 0 means no GL texture, so the CPU path is used.
            bool textureRecreated = ShadowMapBuffers.EnsureInteropCombinedTexture(width, height);
            if (ShadowMapBuffers.TextureId == 0)
                return false;

            if (textureRecreated || !_shadowInteropRegistered ||
                _shadowInteropWidth != width || _shadowInteropHeight != height)
            {
                _shadowInteropRegistered = OptixManager.RegisterShadowGLTextures(
                    ShadowMapBuffers.TextureId, 0, width, height);
                // The size is recorded even when registration fails, and the unavailable flag then
                // stops later attempts.
                _shadowInteropWidth = width;
                _shadowInteropHeight = height;

                if (!_shadowInteropRegistered)
                {
                    _shadowInteropUnavailable = true;
                    return false;
                }
            }

            return true;
        }

        private void ReleaseShadowInterop()
        {
            // Releasing an unregistered texture does nothing, so callers can release repeatedly.
            if (!_shadowInteropRegistered) return;
            OptixManager.UnregisterShadowGLTextures();
            _shadowInteropRegistered = false;
        }

        /// <summary>
        /// Each active plane becomes X, Y, Z, D in order, which is the layout UpdateViewShadows
        /// passes on with a count of Length / 4. At most 8 planes are requested.
        /// </summary>
        private static float[] GetShadowClipPlaneValues(RhinoDoc doc, RhinoViewport viewport)
        {
            var planes = new List<DisplayClipPlaneEquation>(8);
            DisplayClipPlaneProvider.GetActiveClipPlanes(doc, viewport, planes, 8);
            if (planes.Count == 0) return null;

            var values = new float[planes.Count * 4];
            for (int i = 0; i < planes.Count; i++)
            {
                int idx = i * 4;
                DisplayClipPlaneEquation plane = planes[i];
                values[idx + 0] = (float)plane.X;
                values[idx + 1] = (float)plane.Y;
                values[idx + 2] = (float)plane.Z;
                values[idx + 3] = (float)plane.D;
            }
            return values;
        }

        /// <summary>
        /// Reacts only to CurrentValue changes made outside live following, and only when snapshots
        /// exist.
        /// </summary>
        private void TimelinePosition_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != (nameof(NumericalBinding.CurrentValue))) return;
            if (_isLiveFollowing) return;
            if (_daySnapshots == null || _daySnapshots.Count == 0) return;

            // The value is rounded and clamped to the recorded range: 3.6 becomes 4, and values
            // past the end land on the last snapshot.
            int idx = (int)Math.Round(TimelinePosition.CurrentValue);
            idx = Math.Clamp(idx, 0, _daySnapshots.Count - 1);
            // Repeating the same index is skipped, so small slider jitter does not trigger
            // restores.
            if (idx == _lastDisplayedDayIndex) return;
            _lastDisplayedDayIndex = idx;

            // Away from the last snapshot and not scrubbing, the change only leaves live mode. On
            // the last snapshot while not scrubbing, nothing further happens.
            if (!_isScrubbing && idx < _daySnapshots.Count - 1)
            {
                IsLive.Active = false;
                return;
            }

            // Snapshot restore can mutate hundreds of meshes. Keep it on the UI
            // thread, but coalesce it to the newest requested day while the
            // thumb is still moving so reaching the end cannot queue a backlog.
            if (!_isScrubbing) return;
            // Only the newest index is stored. Interlocked.Exchange returns the previous flag, so
            // when a restore is already queued it will read this index and no second one is
            // queued.
            _pendingScrubDayIndex = idx;
            if (Interlocked.Exchange(ref _scrubRestoreQueued, 1) == 1) return;

            RhinoApp.InvokeOnUiThread(ProcessPendingScrubRestore);
        }

        private void ProcessPendingScrubRestore()
        {
            int restoredDay = -1;
            try
            {
                // Holding the list reference locally keeps this restore on one list even if the
                // field is replaced meanwhile. The index is clamped again because the list may now
                // be shorter.
                List<byte[][]> snapshots = _daySnapshots;
                if (snapshots == null || snapshots.Count == 0) return;

                restoredDay = Math.Clamp(_pendingScrubDayIndex, 0, snapshots.Count - 1);
                AnalysisMesh[] analysisMeshes = AnalysisMeshesCache;
                byte[][] snapshot = snapshots[restoredDay];
                byte[][] backSnapshot = _dayBackSnapshots != null && restoredDay < _dayBackSnapshots.Count ? _dayBackSnapshots[restoredDay] : null;
                // If the settings no longer match the recording's signature, or the snapshot
                // cannot be applied to the current meshes, playback is reset instead of showing
                // colours that do not belong together.
                if (!IsSeasonalRecordingCurrent())
                {
                    ResetSeasonalPlaybackState(true);
                    return;
                }
                if (!RestoreSeasonalSnapshot(analysisMeshes, snapshot, backSnapshot))
                {
                    ResetSeasonalPlaybackState(true);
                    return;
                }

                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                doc.RedrawFast();
            }
            finally
            {
                // The flag is cleared first, then the restore is requeued if the slider moved on.
                // Restoring day 10 while the slider reaches 14 leaves pending at 14, so one more
                // restore runs; the exchange keeps it to a single queued call even if the handler
                // queued concurrently.
                Interlocked.Exchange(ref _scrubRestoreQueued, 0);
                if (restoredDay >= 0 && _pendingScrubDayIndex != restoredDay &&
                    _daySnapshots != null &&
                    Interlocked.Exchange(ref _scrubRestoreQueued, 1) == 0)
                    RhinoApp.InvokeOnUiThread(ProcessPendingScrubRestore);
            }
        }
    }
}
