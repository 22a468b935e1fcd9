using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.UI;
using syrarix.Core.Geometry;
using syrarix.Data.Statistics;

namespace syrarix
{
    using Vector3f = syrarix.Core.Geometry.Vector3f;

    /// <summary>
    /// Grid limits, the resolution progress meter, the hours and energy statistics rows and the
    /// seasonal playback hooks of the sunlight analysis.
    /// </summary>
    internal partial class SunlightManager
    {
        /// <summary>
        /// Bytes the device holds per triangle (three float3 vertices and three indices) and per
        /// sample (point, index, BGRA pixel, half-precision latent and the hit counters).
        /// </summary>
        private const long SunlightBytesPerTriangle = 48;
        private const long SunlightBytesPerSample = 32;

        /// <summary>
        /// A warning is written once per key until the warning is reset, so a repeated rejection
        /// of the same grid does not flood the command line.
        /// </summary>
        private void ReportSunlightGridLimit(string message, string key)
        {
            lock (_sunlightGridLimitWarningLock)
            {
                if (string.Equals(_lastSunlightGridLimitWarningKey, key, StringComparison.Ordinal))
                    return;
                _lastSunlightGridLimitWarningKey = key ?? string.Empty;
            }
            HideResolutionProgress();
            RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine(message));
        }

        private void ResetSunlightGridLimitWarning()
        {
            lock (_sunlightGridLimitWarningLock)
                _lastSunlightGridLimitWarningKey = string.Empty;
        }

        private void ShowResolutionProgress(string label)
        {
            _resolutionProgressActive = true;
            RhinoApp.InvokeOnUiThread(() =>
            {
                StatusBar.ShowProgressMeter(0, 100, label, true, false);
                StatusBar.SetMessagePane(label);
            });
        }

        private void HideResolutionProgress()
        {
            _resolutionProgressActive = false;
            RhinoApp.InvokeOnUiThread(() =>
            {
                StatusBar.HideProgressMeter();
                StatusBar.ClearMessagePane();
            });
        }

        /// <summary>
        /// The sample count is exact once the mesh has its core grid, else the full bitmap is
        /// assumed. False when the bitmap is too large to index with an int.
        /// </summary>
        private static bool TryGetRegisteredGridLoad(
            AnalysisMesh analysisMesh,
            out long faces,
            out long estimatedSamples,
            out bool hasExactSampleCount)
        {
            faces = analysisMesh.CoreMesh?.TriangleCount ?? 0;
            long pixels = (long)Math.Max(0, analysisMesh.BitmapWidth) * Math.Max(0, analysisMesh.BitmapHeight);
            hasExactSampleCount = analysisMesh.CoreMesh is not null;
            estimatedSamples = hasExactSampleCount ? analysisMesh.CoreMesh.ValidPointCount : pixels;
            return pixels <= int.MaxValue;
        }

        /// <summary>
        /// Compares the device memory the grid needs with what the device has free. When the
        /// device cannot report its memory the grid is accepted.
        /// </summary>
        private bool TryValidateSunlightGpuBudget(
            long faces,
            long estimatedSamples,
            bool hasExactSampleCount,
            double analysisResolution,
            out string failureMessage,
            out long requiredBytes)
        {
            failureMessage = null;
            requiredBytes = faces * SunlightBytesPerTriangle + estimatedSamples * SunlightBytesPerSample;
            if (!OptixManager.TryGetCudaMemoryInfo(out ulong freeBytes, out _) || (ulong)requiredBytes <= freeBytes)
            {
                ResetSunlightGridLimitWarning();
                return true;
            }

            string samples = hasExactSampleCount ? $"{estimatedSamples:N0} samples" : $"about {estimatedSamples:N0} samples";
            failureMessage = $"The sunlight grid at {analysisResolution:0.##} m resolution needs {samples} " +
                             $"({requiredBytes / (1024 * 1024):N0} MB of GPU memory), but only {freeBytes / (1024 * 1024):N0} MB are free. " +
                             "Use a coarser resolution or fewer analysis surfaces.";
            ReportSunlightGridLimit(failureMessage, $"gpu-budget:{faces}:{estimatedSamples}");
            return false;
        }

        private static bool TryGetGridLimitException(Exception ex, out AnalysisGridTooDenseException gridLimit)
        {
            for (var current = ex; current is not null; current = current.InnerException)
            {
                if (current is AnalysisGridTooDenseException found)
                {
                    gridLimit = found;
                    return true;
                }
                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                        if (TryGetGridLimitException(inner, out gridLimit))
                            return true;
                }
            }
            gridLimit = null;
            return false;
        }

        /// <summary>
        /// Hour buckets are hit counts of one time step each; they are grouped into the bands
        /// between the gradient's stops, in hours.
        /// </summary>
        private void BuildSunHoursStats(List<AnalysisStatistic> statistics, double[] bucketAreas, double displayedArea, double populationArea)
        {
            double step = TemporalResolution.CurrentValue;
            AddBandStatistics(statistics, bucketAreas, populationArea, Gradient,
                bucket => bucket * step / 60.0, SampleColorForHourRange, "h");
        }

        private void BuildEnergyStats(List<AnalysisStatistic> statistics, double[] bucketAreas, double displayedArea, double populationArea)
        {
            int bucketCount = bucketAreas.Length;
            AddBandStatistics(statistics, bucketAreas, populationArea, EnergyGradient,
                bucket => EnergyBucketToValue(bucket, bucketCount), SampleEnergyColor, "kWh/m²");
        }

        private static void AddBandStatistics(
            List<AnalysisStatistic> statistics,
            double[] bucketAreas,
            double populationArea,
            Data.GradientBinding gradient,
            Func<int, double> bucketValue,
            Func<double, double, int> bandColor,
            string unit)
        {
            double min = gradient.MinValue.CurrentValue;
            double max = gradient.MaxValue.CurrentValue;
            var bounds = gradient.Stops
                .Select(stop => min + (max - min) * stop.Position)
                .Where(value => value > min && value < max)
                .Append(min)
                .Append(max)
                .Distinct()
                .OrderBy(value => value)
                .ToArray();
            if (bounds.Length < 2)
                bounds = new[] { min, Math.Max(max, min + 1) };

            var areas = new double[bounds.Length - 1];
            for (int bucket = 0; bucket < bucketAreas.Length; bucket++)
            {
                if (bucketAreas[bucket] <= 0)
                    continue;
                double value = bucketValue(bucket);
                // Values beyond the range fall into the first or last band, as their colours do.
                int band = 0;
                while (band < areas.Length - 1 && value >= bounds[band + 1])
                    band++;
                areas[band] += bucketAreas[bucket];
            }

            var rows = new List<(string label, double area, int argb)>();
            for (int band = 0; band < areas.Length; band++)
            {
                if (areas[band] <= 0)
                    continue;
                rows.Add(($"{bounds[band]:0.#}\u2009–\u2009{bounds[band + 1]:0.#} {unit}", areas[band],
                    bandColor(bounds[band], bounds[band + 1])));
            }

            AddAreaStatisticRows(statistics, rows, populationArea);
            statistics.Add(new AnalysisStatistic("Total", populationArea, 100.0, 0.0, 0, isTotalRow: true));
        }
        /// <summary>
        /// Traces one chunk of sun directions for one side and adds it to the cumulative latent
        /// maps: sun-hit steps, or the weighted energy when weights are given.
        /// </summary>
        private void TraceSeasonalChunk(AnalysisMesh[] meshes, bool backSide, Vector3f[] directions, float[] weights,
            float unitsMultiplier, float energyMax)
        {
            if (meshes.Length == 0 || directions.Length == 0)
                return;
            PrepareOcclusionInputs(meshes, backSide, out var coreMeshes, out var pixelDatas, out var widths,
                out var heights, out var deviceBitmaps, out var deviceValidPoints, out var deviceValidIndices,
                out var instanceIds, out var sampleTransforms);
            OptixManager.ColorizeOcclusionMapsBatched(coreMeshes, directions, pixelDatas, widths, heights, _colors,
                deviceBitmaps, deviceValidPoints, deviceValidIndices, null,
                out var weightedExposure, out var hitCounts, out var meshValidCounts, out var validIndices, out _,
                false, false, instanceIds, unitsMultiplier, backSide, null, sampleTransforms, false,
                weights, weights is null ? 0f : energyMax);
            if (weights is null)
                AddExposureLatentMaps(meshes, widths, heights, meshValidCounts, validIndices, hitCounts, directions.Length, backSide);
            else
                AddWeightedExposureLatentMaps(meshes, widths, heights, meshValidCounts, validIndices, weightedExposure, backSide);
        }

        /// <summary>
        /// Shows the range the seasonal run uses in the range sliders and the legend, marked as the
        /// run's own writes so they are not taken for user edits.
        /// </summary>
        private void UpdateSeasonalRangeUI()
        {
            _applyingSeasonalForecast = true;
            try
            {
                MaxSeasonalHours.CurrentValue = _seasonalMaxHours;
                if (EnergyMode.Active)
                    MaxSeasonalEnergy.CurrentValue = _seasonalMaxEnergy;
            }
            finally
            {
                _applyingSeasonalForecast = false;
            }
            Gradient.MaxValue.CurrentValue = _seasonalMaxHours;
            if (EnergyMode.Active)
                EnergyGradient.MaxValue.CurrentValue = _seasonalMaxEnergy;
        }

        private void UpdateSeasonalProgressOnly()
        {
            IsSimulationRunning.Active = true;
            StatusBar.ShowProgressMeter(0, 100, "Seasonal sunlight", true, false);
        }

        private void UpdateSeasonalProgress(int dayIndex)
        {
            int dayCount = (int)Math.Round(SimulationDuration.CurrentValue) + 1;
            StatusBar.UpdateProgressMeter(Math.Clamp((dayIndex + 1) * 100 / Math.Max(1, dayCount), 0, 100), true);
        }

        /// <summary>
        /// The playback controls follow IsSimulationRunning; they show while no sweep runs.
        /// </summary>
        private void UpdateSeasonalPlaybackState()
        {
            IsSimulationRunning.Active = _seasonalAnalysisInProgress && !_seasonalAnalysisPaused;
        }

        /// <summary>
        /// While the timeline follows the live run, it moves to the day just recorded.
        /// </summary>
        private void UpdateSeasonalColorsForDay(int dayIndex)
        {
            if (_isDisposed || !IsLive.Active)
                return;
            _isLiveFollowing = true;
            TimelinePosition.MaxValue = dayIndex;
            TimelinePosition.CurrentValue = dayIndex;
            _isLiveFollowing = false;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void RefreshPropertiesAsync()
        {
            UpdateSeasonalPlaybackState();
            StatusBar.HideProgressMeter();
            if (_daySnapshots is { Count: > 0 } snapshots)
            {
                _isLiveFollowing = true;
                TimelinePosition.MaxValue = snapshots.Count - 1;
                _isLiveFollowing = false;
            }
        }
    }
}
