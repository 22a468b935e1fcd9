/*
 * Reacts to changes in the sunlight analysis inputs (gradient stops, grid spacing, time step,
 * filters, dates and the main toggle). Depending on the change, it normalizes date bindings,
 * regenerates sun vectors and colours, and triggers either a full or a recolour-only analysis run.
 * In seasonal analysis mode, input changes reset playback state and start a background forecast
 * that sizes the seasonal hour and energy ranges; a generation counter lets only the latest
 * forecast reach the UI. The rest computes solar geometry and energy: project-north-rotated sun
 * vectors, per-step direct, diffuse and total irradiation from hourly weather or a synthetic
 * clear-sky model, Tregenza sky patches and Perez sky terms.
 */
using syrarix.Utils;
using System.Collections.Concurrent;
using syrarix.Data;
using System.ComponentModel;
using syrarix.Core;
using System.Diagnostics;
using syrarix.Data.Interfaces;
using Rhino.FileIO;
using Rhino;
using System.Runtime.CompilerServices;
using syrarix.Core.Geometry;
using syrarix.SceneGeneration;
using System.Threading.Tasks;
using Rhino.DocObjects;
using System.Drawing;
using Rhino.DocObjects.Tables;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System;
using Eto.Forms;

namespace syrarix
{
    using Vector3f = syrarix.Core.Geometry.Vector3f;
    /// <summary>
    /// Manages sunlight analysis functionality for the 3D viewport.
    /// </summary>
    internal partial class SunlightManager : AnalysisManager, ISunlightManager
    {
        #region Event Handlers

        /// <summary>
        /// Handler for when the energy gradient stops collection changes.
        /// </summary>
        private void EnergyGradient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(GradientBinding.Stops))
                return;

            // Copies the stops into _baseEnergyGradientStops, so later reclassification starts
            // from the stops as they stood when this event fired rather than from a reclassified
            // set.
            _baseEnergyGradientStops = EnergyGradient.Stops.Select(s => new GradientStop(s.Position, s.Color)).ToList();

            // Range writes and any reclassification sit between SuppressNotifications and
            // ResumeNotifications; ReclassifyGradient rewrites Stops, which is the property this
            // handler reacts to.
            EnergyGradient.SuppressNotifications();
            EnergyGradient.Decimal.CurrentValue = 0;
            EnergyGradient.MinValue.CurrentValue = 0;
            // Seasonal mode uses the forecast maximum and keeps the stop count as it is. Otherwise
            // the range is 0.._energyGradientMax with one stop per whole value, so a max of 10
            // needs 11 stops.
            if (SeasonMode.Active)
            {
                EnergyGradient.MaxValue.CurrentValue = _seasonalMaxEnergy;
            }
            else
            {
                EnergyGradient.MaxValue.CurrentValue = _energyGradientMax;

                // Ensure gradient stop count matches the expected energy gradient size (max + 1)
                int expected = (int)_energyGradientMax + 1;
                if (EnergyGradient.Stops.Count != expected)
                    EnergyGradient.ReclassifyGradient(expected, _baseEnergyGradientStops);
            }
            EnergyGradient.ResumeNotifications();

            // Colours are regenerated before the run is flagged recolour-only, since only the
            // colour mapping changed here, not the sun vectors or geometry.
            GenerateColors();
            _recolorizeOnly = true;
            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Opens a batched resolution edit, during which value changes only mark a pending change.
        /// If an edit is already open, its pending change is applied first so none is lost.
        /// </summary>
        public void BeginResolutionEdit()
        {
            if (_resolutionEditActive)
                CommitResolutionEdit();

            _resolutionEditActive = true;
        }

        /// <summary>
        /// Closes the edit and applies at most one resolution change for all values received since
        /// BeginResolutionEdit.
        /// </summary>
        public void EndResolutionEdit()
        {
            CommitResolutionEdit();
        }

        /// <summary>
        /// Handler for resolution (grid spacing) property changes.
        /// </summary>
        private void Resolution_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            SunlightProfiling.Mark(
                "resolution_property_changed",
                $"value={Resolution.CurrentValue:R};editActive={_resolutionEditActive};pending={_resolutionEditPending}");

            // While an edit is open, repeated value changes collapse into one pending flag, so ten
            // changes between Begin and End lead to a single ApplyResolutionChange.
            if (_resolutionEditActive)
            {
                _resolutionEditPending = true;
                return;
            }

            ApplyResolutionChange();
        }

        private void CommitResolutionEdit()
        {
            SunlightProfiling.Mark("commit_resolution_edit_start", $"value={Resolution.CurrentValue:R};pending={_resolutionEditPending}");
            // The edit is closed before the pending check, so later value changes apply directly
            // even when nothing was pending.
            _resolutionEditActive = false;
            if (!_resolutionEditPending)
            {
                SunlightProfiling.Mark("commit_resolution_edit_noop", $"value={Resolution.CurrentValue:R}");
                return;
            }

            _resolutionEditPending = false;
            ApplyResolutionChange();
            SunlightProfiling.Mark("commit_resolution_edit_end", $"value={Resolution.CurrentValue:R}");
        }

        /// <summary>
        /// Receiver eligibility and, in seasonal analysis mode, the seasonal results are
        /// invalidated first; only then does Spacing take the binding value converted to float.
        /// </summary>
        private void ApplyResolutionChange()
        {
            SunlightProfiling.Mark("apply_resolution_change_start", $"value={Resolution.CurrentValue:R}");
            MarkReceiverEligibilityDirty(true);
            if (IsSeasonalAnalysisModeActive())
                ResetSeasonalAnalysisForInputChange();

            Spacing = (float)Resolution.CurrentValue;
            SunlightProfiling.Mark("apply_resolution_change_end", $"value={Resolution.CurrentValue:R}");
        }

        /// <summary>
        /// Handler for temporal resolution property changes.
        /// </summary>
        private void TemporalResolution_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            // Seasonal results depend on the time step, so they are reset. Sun vectors and colours
            // are rebuilt even while analysis is off; only the analysis run itself waits for the
            // toggle.
            if (IsSeasonalAnalysisModeActive())
                ResetSeasonalAnalysisForInputChange();

            GenerateSunVectors();
            GenerateColors();

            if (!Toggle.Active)
                return;

            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Handler for gradient collection changes.
        /// </summary>
        private void Gradient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(GradientBinding.Stops))
                return;

            // Changes to the hours gradient are ignored entirely while energy mode is active,
            // including the base-stop snapshot.
            if (EnergyMode.Active)
                return;

            _baseGradientStops = Gradient.Stops.Select(s => new GradientStop(s.Position, s.Color)).ToList();

            Gradient.SuppressNotifications();
            Gradient.Decimal.CurrentValue = 0;
            Gradient.MinValue.CurrentValue = 0;
            // Same range rule as the energy gradient: seasonal mode uses _seasonalMaxHours,
            // otherwise the range is 0..AnalysisHours with AnalysisHours + 1 stops, so 8 hours
            // gives 9 stops.
            if (SeasonMode.Active)
            {
                Gradient.MaxValue.CurrentValue = _seasonalMaxHours;
            }
            else
            {
                Gradient.MaxValue.CurrentValue = AnalysisHours;

                // Ensure gradient stop count matches the expected analysis hours
                if (Gradient.Stops.Count != AnalysisHours + 1)
                    Gradient.ReclassifyGradient(AnalysisHours + 1, _baseGradientStops);
            }
            Gradient.ResumeNotifications();

            GenerateColors();
            _recolorizeOnly = true;
            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Handler for filter property changes.
        /// </summary>
        private void Filter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A filter change never needs new sun data. Colours are regenerated, and when
            // completed seasonal results can be recoloured directly, no analysis run is triggered
            // at all.
            GenerateColors();
            if (TryRecolorCompletedSeasonalResults())
                return;

            _recolorizeOnly = true;
            TriggerAnalysis(new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Handler for time and date property changes.
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Event data.</param>
        private void TimePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The guards run in order: only value changes count, then changes made inside
            // NormalizeDateBindings, by Rhino sun sync, or while time analysis is suppressed are
            // dropped.
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            if (_updatingTimeBindingConstraints)
                return;

            if (_rhinoSunSync) return; // sync change from Rhino — don't feed back

            if (_suppressTimeAnalysis)
                return;

            // Senders are matched by reference to classify the change. Outside seasonal mode, an
            // EndMonth edit gives isDate true, restart false and startDateChanged false, so sun
            // vectors are rebuilt without reapplying the season to trees.
            bool isSimStartDate   = ReferenceEquals(sender, StartMonth) || ReferenceEquals(sender, StartDay);
            bool isSeasonStartDate = ReferenceEquals(sender, SeasonStartMonth) || ReferenceEquals(sender, SeasonStartDay);
            bool isEndDate        = ReferenceEquals(sender, EndMonth)   || ReferenceEquals(sender, EndDay);
            bool isDate           = isSimStartDate || isSeasonStartDate || isEndDate;
            // Only season start and end dates restart a seasonal analysis. The simulation start
            // date does not, and in seasonal mode it is not the active start date either.
            bool restart          = IsSeasonalAnalysisModeActive() && (isSeasonStartDate || isEndDate);
            bool startDateChanged = IsSeasonalAnalysisModeActive() ? isSeasonStartDate : isSimStartDate;

            ApplyTimeChange(startDateChanged, isDate, restartSeasonalAnalysis: restart);
        }

        private void ApplyTimeChange(bool startDateChanged, bool dateChanged, bool restartSeasonalAnalysis = false)
        {
            if (dateChanged && !IsSeasonalAnalysisModeActive())
                _snapHoursOnDateChange = true;

            // A restart clears state and refreshes the forecast. In seasonal shadow mode a date
            // change only clears state, because RefreshSeasonalForecast returns early whenever
            // shadow mode is on.
            if (restartSeasonalAnalysis)
                ResetSeasonalAnalysisForInputChange();
            else if (dateChanged && SeasonMode.Active && ShadowMode.Active)
                ClearSeasonalAnalysisStateForInputChange();

            // The current run is invalidated first; then each month/day pair is clamped and the
            // shadow hour limits are updated before any date is read below.
            InvalidateCurrentAnalysisRun();
            SetMaxValueForMonths();
            SetMaxValueForSeasonStartMonths();
            SetMaxValueForEndMonths();
            UpdateShadowHourConstraints();

            // This second refresh reads the normalized dates and increments the generation again,
            // so results from the refresh inside ResetSeasonalAnalysisForInputChange are
            // discarded.
            if (restartSeasonalAnalysis)
                RefreshSeasonalForecast();

            GetActiveStartDateParts(out int hMonth, out int hDay);
            // The global location time follows the active start date at the Rhino sun-sync hour:
            // the season start in seasonal analysis mode, otherwise the simulation start.
            SyrarixData.GlobalSettings.LocTime.Date = CreateSolarDateTime(hMonth, hDay, GetRhinoSunSyncHour());

            GenerateSunVectors();

            // With analysis off, only the trees are re-seasoned, and only when the start date
            // moved.
            if (!Toggle.Active)
            {
                // Still colour geometry with the new season even when analysis is off
                if (startDateChanged)
                    SeasonResolver.ApplyActiveSeasonToAllTrees(false);
                return;
            }

            // Colour geometry with the new season before kicking off analysis
            var seasonArgs = startDateChanged ? SeasonResolver.ApplyActiveSeasonToAllTrees(false, this) : null;
            // When the start date changed, the arguments returned by the season application drive
            // the run; otherwise, or when that call returns null, empty event arguments are used.
            TriggerAnalysis(seasonArgs ?? new ObjectManagementEventArgs());
        }

        /// <summary>
        /// Seasonal analysis requires season mode with neither shadow nor planting mode active.
        /// </summary>
        private bool IsSeasonalAnalysisModeActive()
            => SeasonMode.Active && !ShadowMode.Active && !PlantingMode.Active;

        /// <summary>
        /// Clears seasonal state and restarts the forecast. When analysis is on, the UI is also
        /// switched from running back to live on the UI thread.
        /// </summary>
        private void ResetSeasonalAnalysisForInputChange()
        {
            ClearSeasonalAnalysisStateForInputChange();
            RefreshSeasonalForecast();
            if (!Toggle.Active)
                return;

            RhinoApp.InvokeOnUiThread(() =>
            {
                IsSimulationRunning.Active = false;
                IsLive.Active = true;
            });
        }

        private void RefreshSeasonalForecast()
        {
            if (!IsSeasonalAnalysisModeActive())
                return;

            // Each call takes a new generation number. Every later step compares it with the field
            // and stops once a newer call has started or the manager is disposed.
            int generation = Interlocked.Increment(ref _seasonalForecastGeneration);
            // Inputs are read here on the calling thread and captured, so the background task
            // works from one consistent snapshot even if bindings change meanwhile.
            double latitude = SyrarixData.GlobalSettings.LocTime.Location.Item1;
            double longitude = SyrarixData.GlobalSettings.LocTime.Location.Item2;
            int startHour = (int)StartHour.CurrentValue;
            int endHour = (int)EndHour.CurrentValue;
            int minuteStep = Math.Max(1, (int)TemporalResolution.CurrentValue);
            int sky = (int)SkyCondition.CurrentValue;
            bool isEnergy = EnergyMode.Active;
            GetSeasonStartDateParts(out int startMonth, out int startDay);
            GetEndDateParts(out int endMonth, out int endDay);
            var days = EnumerateDays(startMonth, startDay, endMonth, endDay);
            // Index of the last day in the range, never below zero: 30 enumerated days give 29,
            // and an empty list gives 0.
            int lastDayIndex = Math.Max(0, days.Count - 1);

            RhinoApp.InvokeOnUiThread(() =>
            {
                if (generation != _seasonalForecastGeneration || _isDisposed)
                    return;

                // The duration slider is set to the full day range right away, before the
                // background forecast finishes.
                SimulationDuration.MaxValue = lastDayIndex;
                SimulationDuration.CurrentValue = lastDayIndex;
            });

            Task.Run(() =>
            {
                try
                {
                    int totalVectors = 0;
                    // Vector counts are summed day by day. Energy mode counts vectors within the
                    // start–end hour window, while hours mode passes 0 and 0 as its hours.
                    foreach (var day in days)
                    {
                        if (generation != _seasonalForecastGeneration || _isDisposed)
                            return;

                        int month = day.Item1;
                        int dayOfMonth = day.Item2;
                        if (isEnergy)
                        {
                            var series = GenerateProjectSunEnergySeries(latitude, longitude, month, dayOfMonth,
                                startHour, endHour, minuteStep, sky, fullDay: false);
                            totalVectors += series.Vectors.Length;
                        }
                        else
                        {
                            var vectors = Helpers.GenerateSunVectors(latitude, longitude, month, dayOfMonth,
                                0, 0, minuteStep, SolarTimeMode.CivilLocalTime);
                            totalVectors += vectors.Length;
                        }
                    }

                    // The hour ceiling is a fixed allowance per day, such as 90 days times
                    // SeasonalBaselineHoursPerDay, rounded up to the MaxSeasonalHours step and
                    // clamped to its range.
                    double baselineHours = days.Count * SeasonalBaselineHoursPerDay;
                    double maxHours = RoundUpToBindingIncrement(baselineHours, MaxSeasonalHours);
                    // The energy ceiling is the largest total over any days.Count consecutive days
                    // of the year, so it depends on the length of the range, not on its dates.
                    double maxEnergy = isEnergy
                        ? RoundUpToBindingIncrement(
                            ComputeMaxAnnualWindowEnergy(latitude, longitude, days.Count, startHour, endHour, minuteStep, sky),
                            MaxSeasonalEnergy)
                        : 0;

                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        // The mode is checked again because it can change while the task runs.
                        if (generation != _seasonalForecastGeneration || _isDisposed || !IsSeasonalAnalysisModeActive())
                            return;

                        ApplySeasonalRangeForecast(maxHours, maxEnergy, totalVectors, isEnergy);
                    });
                }
                catch (Exception ex)
                {
                    // Failures go only to debug output, and the forecast is then not applied.
                    Debug.WriteLine($"Failed to compute seasonal sunlight forecast: {ex}");
                }
            });
        }

        /// <summary>
        /// Returns the largest energy total over any dayCount consecutive days of the year,
        /// wrapping at year end. dayCount is clamped to 1..ndays, and an empty table gives 0.
        /// </summary>
        private double ComputeMaxAnnualWindowEnergy(double latitude, double longitude, int dayCount,
            int startHour, int endHour, int minuteStep, int sky)
        {
            double[] daily = GetAnnualDailyEnergy(latitude, longitude, startHour, endHour, minuteStep, sky);
            int ndays = daily.Length;
            if (ndays == 0) return 0;

            dayCount = Math.Clamp(dayCount, 1, ndays);

            // Full‑year season: no point stepping around the loop — just sum all days.
            if (dayCount == ndays)
            {
                double total = 0;
                foreach (double d in daily) total += d;
                return total;
            }

            // Sliding-window max over the year: O(ndays).
            // The analysis period wraps at year-end → seasonal (e.g. Oct → May).
            double window = 0;
            // Starts with days 0..dayCount-1, then slides: each step adds the day entering at the
            // end and subtracts the day leaving at the start. With 365 days and dayCount 10,
            // startDay 360 covers days 360..364 and 0..4 via the modulo.
            for (int d = 0; d < dayCount; d++) window += daily[d];
            double best = window;
            for (int startDay = 1; startDay < ndays; startDay++)
            {
                window += daily[(startDay + dayCount - 1) % ndays] - daily[startDay - 1];
                if (window > best) best = window;
            }
            return best;
        }

        /// <summary>
        /// Builds one total energy value per day of SolarDateYear (366 values in a leap year)
        /// within the hour window, and caches the table under a key made from the inputs.
        /// </summary>
        private double[] GetAnnualDailyEnergy(double latitude, double longitude,
            int startHour, int endHour, int minuteStep, int sky)
        {
            // Cache key for the yearly per-day energy table. It covers location, hour window,
            // step, sky and north, so a table is reused only for the same inputs.
            string key = FormattableString.Invariant(
                $"{latitude:F4}|{longitude:F4}|{startHour}|{endHour}|{minuteStep}|{sky}|{ProjectNorthDegrees:F2}");

            // Coordinates are keyed to four decimals, so nearby locations share a table. Only one
            // table is kept, and the lock guards table and key together. The table is computed
            // outside the lock, so concurrent callers with a cold cache may each compute it, and
            // the last store wins.
            lock (_annualDailyEnergyLock)
            {
                if (_annualDailyEnergyCache != null && string.Equals(_annualDailyEnergyCacheKey, key, StringComparison.Ordinal))
                    return _annualDailyEnergyCache;
            }

            int year = SolarDateYear;
            bool leap = DateTime.IsLeapYear(year);
            int ndays = leap ? 366 : 365;
            double[] daily = new double[ndays];
            var jan1 = new DateTime(year, 1, 1);
            for (int i = 0; i < ndays; i++)
            {
                // Index i maps to the date i days after 1 January, so index 59 is 1 March in a
                // common year and 29 February in a leap year.
                DateTime dt = jan1.AddDays(i);
                int month = dt.Month;
                int day = dt.Day;
                var series = GenerateProjectSunEnergySeries(latitude, longitude, month, day,
                    startHour, endHour, minuteStep, sky, fullDay: false);
                daily[i] = series.TotalEnergy;
            }

            lock (_annualDailyEnergyLock)
            {
                _annualDailyEnergyCache = daily;
                _annualDailyEnergyCacheKey = key;
            }

            return daily;
        }

        /// <summary>
        /// Max*Seasonal bindings are written with _applyingSeasonalForecast raised, and the flag is
        /// cleared in finally even if a setter throws. The hours gradient range is always updated;
        /// the energy values only in energy mode.
        /// </summary>
        private void ApplySeasonalRangeForecast(double maxHours, double maxEnergy, int totalVectors, bool isEnergy)
        {
            _seasonalRangeIsAuto = true;
            _seasonalMaxHours = maxHours;
            _seasonalTotalVectors = totalVectors;

            _applyingSeasonalForecast = true;
            try
            {
                MaxSeasonalHours.CurrentValue = maxHours;
                if (isEnergy)
                {
                    _seasonalMaxEnergy = maxEnergy;
                    MaxSeasonalEnergy.CurrentValue = maxEnergy;
                }
            }
            finally
            {
                _applyingSeasonalForecast = false;
            }

            Gradient.Decimal.CurrentValue = 0;
            Gradient.MinValue.CurrentValue = 0;
            Gradient.MaxValue.CurrentValue = maxHours;

            if (isEnergy)
            {
                EnergyGradient.Decimal.CurrentValue = 0;
                EnergyGradient.MinValue.CurrentValue = 0;
                EnergyGradient.MaxValue.CurrentValue = maxEnergy;
            }
        }

        /// <summary>
        /// Rounds up to the binding's increment, using 1 when no positive increment is set, then
        /// clamps to the binding range. With increment 5, 93.2 becomes ceil(18.64) × 5 = 95.
        /// </summary>
        private static double RoundUpToBindingIncrement(double value, NumericalBinding binding)
        {
            double increment = binding.Increment.HasValue && binding.Increment.Value > 0
                ? binding.Increment.Value
                : 1.0;
            return Math.Clamp(Math.Ceiling(value / increment) * increment, binding.MinValue, binding.MaxValue);
        }

        /// <summary>
        /// Joins every input that shapes seasonal results into one string: dates, time step, grid
        /// spacing, energy mode, sky, location, north and meshes. Invariant formatting keeps the
        /// string the same under any culture.
        /// </summary>
        private string GetSeasonalInputSignature()
        {
            GetSeasonStartDateParts(out int startMonth, out int startDay);
            GetEndDateParts(out int endMonth, out int endDay);
            var location = SyrarixData.GlobalSettings.LocTime.Location;
            string meshSignature = GetSeasonalMeshSignature();
            return FormattableString.Invariant(
                $"{startMonth}|{startDay}|{endMonth}|{endDay}|{(int)TemporalResolution.CurrentValue}|{Resolution.CurrentValue:R}|{(EnergyMode.Active ? 1 : 0)}|{(int)SkyCondition.CurrentValue}|{location.Item1:F4}|{location.Item2:F4}|{ProjectNorthDegrees:F2}|{meshSignature}");
        }

        /// <summary>
        /// Describes each cached analysis mesh by id, bitmap size, valid point count and spacing,
        /// in array order. An empty or missing cache gives "none", and each null entry gives
        /// "null".
        /// </summary>
        private string GetSeasonalMeshSignature()
        {
            var meshes = AnalysisMeshesCache;
            if (meshes == null || meshes.Length == 0)
                return "none";

            return string.Join(";", meshes.Select(mesh =>
                mesh == null
                    ? "null"
                    : FormattableString.Invariant($"{mesh.Id:N}:{mesh.BitmapWidth}x{mesh.BitmapHeight}:{mesh.ValidPointCount}:{mesh.GridSpacing:R}")));
        }

        /// <summary>
        /// A recording counts as current only when a signature was stored and it equals the present
        /// one. Any change to the signed inputs, including mesh order, makes it stale.
        /// </summary>
        private bool IsSeasonalRecordingCurrent()
        {
            return !string.IsNullOrEmpty(_seasonalRecordingSignature) &&
                string.Equals(_seasonalRecordingSignature, GetSeasonalInputSignature(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Drops the start request, then stops any running seasonal analysis without touching the
        /// live binding or pausing. After that it drops a queued rerun and discards all playback
        /// state and snapshots.
        /// </summary>
        private void ClearSeasonalAnalysisStateForInputChange()
        {
            _seasonalAnalysisStartRequested = false;
            RequestSeasonalAnalysisStop("Seasonal sunlight settings changed", updateLiveBinding: false, pause: false);
            ClearPendingAnalysisRerun();
            ResetSeasonalPlaybackState(clearSnapshots: true);
        }

        /// <summary>
        /// Resets pause, resume, completion and scrubbing state. Only with clearSnapshots are the
        /// stored per-day results and the statistics dropped as well.
        /// </summary>
        private void ResetSeasonalPlaybackState(bool clearSnapshots)
        {
            _seasonalAnalysisPaused = false;
            _seasonalAnalysisPauseRequested = false;
            _seasonalAnalysisCompleted = false;
            _seasonalResumeRequested = false;
            _seasonalResumeStartIndex = 0;
            _isScrubbing = false;
            // -1 marks that no day has been displayed yet.
            _lastDisplayedDayIndex = -1;

            if (clearSnapshots)
            {
                _daySnapshots = null;
                _dayBackSnapshots = null;
                _seasonalLatentCache = null;
                _seasonalBackLatentCache = null;
                _seasonalResultSunVectors = null;
                _seasonalResultEnergyWeights = null;
                _seasonalResultColors = null;
                _seasonalResultEnergy = 0;
                _seasonalTotalVectors = 0;
            }

            // _isLiveFollowing is raised only while the timeline is reset to zero, then lowered
            // again.
            _isLiveFollowing = true;
            TimelinePosition.MaxValue = 0;
            TimelinePosition.CurrentValue = 0;
            _isLiveFollowing = false;

            if (clearSnapshots)
                ClearStatisticsAndInvalidate();
        }

        /// <summary>
        /// Handler for the main sunlight active toggle.
        /// </summary>
        private void IsSunlightActive_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Runs in order: the conduit and active collection are updated first. Then the off
            // path cancels seasonal work and redraws, while the on path regenerates sun vectors
            // before triggering analysis.
            RefreshConduitEnabled();

            // Determine analysis state changes and queue the current analysis to be disposed, if needed
            SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);

            // If the analysis mode has been switched off, there is no analysis to carry out, but geometry does need to be cleared
            if (!Toggle.Active)
            {
                CancelSeasonalAnalysis();
                RhinoDoc.ActiveDoc?.RedrawFast();

                return;
            }

            // Whenever analysis mode has been re-enabled, the sun vectors need to be re-generated
            GenerateSunVectors();
            TriggerAnalysis(new ObjectManagementEventArgs());
            RhinoDoc.ActiveDoc?.RedrawFast();
        }

        /// <summary>
        /// Updates the maximum day value based on the selected month.
        /// </summary>
        private void SetMaxValueForMonths()
        {
            NormalizeDateBindings(StartMonth, StartDay);
        }

        private void SetMaxValueForSeasonStartMonths()
        {
            NormalizeDateBindings(SeasonStartMonth, SeasonStartDay);
        }

        /// <summary>
        /// Updates the maximum day value for the end month.
        /// </summary>
        private void SetMaxValueForEndMonths()
        {
            NormalizeDateBindings(EndMonth, EndDay);
        }

        // ---- safe date helpers ----

        private static int NormalizeMonth(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 1;

            return Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 1, 12);
        }

        /// <summary>
        /// Uses the same rounding, clamped to the length of the month in SolarDateYear, so day 31
        /// in month 4 gives 30.
        /// </summary>
        private static int NormalizeDay(double value, int month)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 1;

            int maxDay = DateTime.DaysInMonth(SolarDateYear, month);
            return Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 1, maxDay);
        }

        /// <summary>
        /// Clamps every part so any input yields a valid date. Month 2, day 30 and hour 25 become
        /// the last day of February at 23:00 in SolarDateYear.
        /// </summary>
        private static DateTime CreateSolarDateTime(int month, int day, int hour)
        {
            month = NormalizeMonth(month);
            day = NormalizeDay(day, month);
            hour = Math.Clamp(hour, 0, 23);

            return new DateTime(SolarDateYear, month, day, hour, 0, 0, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Writes back the clamped month and sets the day's maximum for that month before writing
        /// the day. _updatingTimeBindingConstraints is raised so TimePropertyChanged ignores these
        /// writes, and missing bindings are left untouched.
        /// </summary>
        private void NormalizeDateBindings(NumericalBinding? monthBinding, NumericalBinding? dayBinding)
        {
            if (monthBinding == null || dayBinding == null)
                return;

            int month = NormalizeMonth(monthBinding.CurrentValue);
            int maxDay = DateTime.DaysInMonth(SolarDateYear, month);
            int day = NormalizeDay(dayBinding.CurrentValue, month);

            _updatingTimeBindingConstraints = true;
            try
            {
                monthBinding.CurrentValue = month;
                dayBinding.MaxValue = maxDay;
                dayBinding.CurrentValue = day;
            }
            finally
            {
                _updatingTimeBindingConstraints = false;
            }
        }

        private void GetStartDateParts(out int month, out int day)
        {
            month = NormalizeMonth(StartMonth.CurrentValue);
            day = NormalizeDay(StartDay.CurrentValue, month);
        }

        private void GetSeasonStartDateParts(out int month, out int day)
        {
            month = NormalizeMonth(SeasonStartMonth.CurrentValue);
            day = NormalizeDay(SeasonStartDay.CurrentValue, month);
        }

        /// <summary>
        /// The active start date is the season start in seasonal analysis mode and the simulation
        /// start otherwise.
        /// </summary>
        private void GetActiveStartDateParts(out int month, out int day)
        {
            if (IsSeasonalAnalysisModeActive())
                GetSeasonStartDateParts(out month, out day);
            else
                GetStartDateParts(out month, out day);
        }

        private void GetEndDateParts(out int month, out int day)
        {
            month = NormalizeMonth(EndMonth.CurrentValue);
            day = NormalizeDay(EndDay.CurrentValue, month);
        }

        /// <summary>
        /// The sun counts as up when the project-rotated sun vector for that hour has a positive Z
        /// component; exactly zero counts as down.
        /// </summary>
        internal bool IsSunUp(int month, int day, int hour)
        {
            var location = SyrarixData.GlobalSettings.LocTime.Location;
            return GenerateProjectSunVectorAtTime(location.Item1, location.Item2, month, day, hour).Z > 0f;
        }

        #endregion

        #region Sun Vector Generation

        /// <summary>
        /// Computes the sun direction in civil local time, then turns it by ProjectNorthDegrees
        /// into project coordinates.
        /// </summary>
        private Vector3f GenerateProjectSunVectorAtTime(double latitude, double longitude, int month, int day, int hour)
        {
            var apparent = Helpers.GenerateSunVectorAtTime(latitude, longitude, month, day, hour, SolarTimeMode.CivilLocalTime);
            return Helpers.ApplyProjectNorthRotation(apparent, ProjectNorthDegrees);
        }

        /// <summary>
        /// Minutes between two whole hours, wrapping past midnight: 8 to 18 gives 600, 20 to 6
        /// gives (24 + 6 − 20) × 60 = 600, and equal hours give a full 1440.
        /// </summary>
        private static int GetHourRangeDurationMinutes(int startHour, int endHour)
        {
            startHour = Math.Clamp(startHour, 0, 23);
            endHour = Math.Clamp(endHour, 0, 23);

            if (endHour <= startHour)
                return (24 + endHour - startHour) * 60;

            return (endHour - startHour) * 60;
        }

        /// <summary>
        /// Clearness per sky state: 0.7 for CrystalClear, 0.35 for Holistic, and 0.15 for any other
        /// value.
        /// </summary>
        private static double GetClearnessIndex(int sky)
        {
            if (sky == (int)SkyStatus.CrystalClear)
                return 0.7;

            if (sky == (int)SkyStatus.Holistic)
                return 0.35;

            return 0.15;
        }

        /// <summary>
        /// Scale relative to CrystalClear, clamped to 0..1: CrystalClear gives 1, Holistic 0.5, and
        /// any other value about 0.214.
        /// </summary>
        private static double GetSyntheticSkyScale(int sky)
        {
            double referenceClearness = GetClearnessIndex((int)SkyStatus.CrystalClear);
            return Math.Clamp(GetClearnessIndex(sky) / Math.Max(referenceClearness, 1e-6), 0, 1);
        }

        // Solar constant scaled by the Earth-Sun distance: day-of-year sets eccentricity.
        private static double ComputeExtraterrestrialHorizontalIrradiance(double sinAltitude, int dayOfYear)
        {
            if (sinAltitude <= 0)
                return 0;

            // On day 1 the eccentricity factor is about 1.033, so at sin(altitude) 0.5 the result
            // is about 1367 × 1.033 × 0.5 ≈ 706 W/m².
            double eccentricity = 1.0 + 0.033 * Math.Cos(2.0 * Math.PI * dayOfYear / 365.0);
            return 1367.0 * eccentricity * sinAltitude;
        }

        // Simplified air-mass clear-sky GHI (Haurwitz), capped at the extraterrestrial irradiance.
        private static double ComputeAirMassClearSkyGhi(double sinAltitude, int dayOfYear)
        {
            if (sinAltitude <= 0)
                return 0;

            // With the sun overhead (sin 1) this gives about 1098 × e^−0.059 ≈ 1035 W/m². The 1e-4
            // floor keeps the division finite for a very low sun.
            double clearSkyGhi = 1098.0
                                 * sinAltitude
                                 * Math.Exp(-0.059 / Math.Max(sinAltitude, 1e-4));

            double extraterrestrialHorizontal = ComputeExtraterrestrialHorizontalIrradiance(sinAltitude, dayOfYear);
            return Math.Clamp(clearSkyGhi, 0, extraterrestrialHorizontal);
        }

        // Continuous DHI fraction following the Erbs piecewise clearness fit.
        private static double EstimateDiffuseFraction(double clearnessIndex)
        {
            // kt is clamped to 0..1 and the result to 0.05..1; kt 0.1 gives 0.991, and kt 0.9
            // gives 0.165.
            double kt = Math.Clamp(clearnessIndex, 0, 1);
            double diffuseFraction = kt <= 0.22
                ? 1.0 - 0.09 * kt
                : kt <= 0.8
                    ? 0.9511 - 0.1604 * kt + 4.388 * kt * kt - 16.638 * kt * kt * kt + 12.336 * kt * kt * kt * kt
                    : 0.165;

            return Math.Clamp(diffuseFraction, 0.05, 1.0);
        }

        private static double CleanWeatherRadiation(double value)
        {
            // NaN, infinity, negative values and values of 9999 or more all count as no radiation.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value >= 9999)
                return 0;

            return value;
        }

        /// <summary>
        /// The day is clamped to the month's length in WeatherDateYear, so 29 February becomes the
        /// 28th when that year has no leap day.
        /// </summary>
        private static DateTime CreateWeatherLookupDate(int month, int day)
        {
            month = Math.Clamp(month, 1, 12);
            day = Math.Clamp(day, 1, DateTime.DaysInMonth(WeatherDateYear, month));
            return new DateTime(WeatherDateYear, month, day);
        }

        private static bool IsMatchingWeatherRecord(HourlyWeatherData weather, int month, int day, int periodStartHour)
        {
            if (weather.Month != month || weather.Day != day)
                return false;

            // A record matches either hour stamp for the period: the following hour capped at 24,
            // or the period's start hour. Period 13 matches 14 or 13, and period 23 matches 24 or
            // 23.
            int weatherHour = periodStartHour + 1;
            if (weatherHour > 24)
                weatherHour = 24;

            return weather.Hour == weatherHour || weather.Hour == periodStartHour;
        }

        private static bool TryGetWeatherRecord(HourlyWeatherData[]? hourlyData, int month, int day, int periodStartHour, out HourlyWeatherData weather)
        {
            weather = default;
            if (hourlyData == null || hourlyData.Length == 0)
                return false;

            DateTime lookupDate = CreateWeatherLookupDate(month, day);
            int lookupMonth = lookupDate.Month;
            int lookupDay = lookupDate.Day;

            // First tries the index that a full-year table with 24 records per day from 1 January
            // would use; the uint cast rejects negative and too-large indices in one test. The
            // candidate is taken if it matches or has no month or day set. Otherwise every record
            // is scanned and the first match wins.
            int candidateIndex = (lookupDate.DayOfYear - 1) * 24 + Math.Clamp(periodStartHour, 0, 23);
            if ((uint)candidateIndex < (uint)hourlyData.Length)
            {
                weather = hourlyData[candidateIndex];
                if (IsMatchingWeatherRecord(weather, lookupMonth, lookupDay, periodStartHour) || weather.Month <= 0 || weather.Day <= 0)
                    return true;
            }

            for (int i = 0; i < hourlyData.Length; i++)
            {
                if (IsMatchingWeatherRecord(hourlyData[i], lookupMonth, lookupDay, periodStartHour))
                {
                    weather = hourlyData[i];
                    return true;
                }
            }

            return false;
        }

        private static SunEnergyStep ComputeSolarEnergyStep(
            int sky,
            double sinAltitude,
            int dayOfYear,
            int month,
            int day,
            int periodStartHour,
            int stepMinutes,
            HourlyWeatherData[]? hourlyData)
        {
            // No energy when the sun is at or below the horizon or the step is empty. Results are
            // per step in kWh/m²: direct normal, diffuse horizontal and total horizontal.
            if (sinAltitude <= 0 || stepMinutes <= 0)
                return default;

            double stepHours = stepMinutes / 60d;

            if (sky == (int)SkyStatus.AsPerWeather)
            {
                // Hourly weather record: DNI and DHI in W/m² become kWh/m² over the step.
                if (!TryGetWeatherRecord(hourlyData, month, day, periodStartHour, out HourlyWeatherData weather))
                    return default;

                // A 15-minute step with DNI 800 W/m² gives 800 × 0.25 / 1000 = 0.2 kWh/m². A
                // missing record returns zero energy.
                double directNormal = CleanWeatherRadiation(weather.DirectNormalRadiation) * stepHours / 1000d;
                double diffuse = CleanWeatherRadiation(weather.DiffuseHorizontalRadiation) * stepHours / 1000d;

                // Beam on horizontal = DNI × sin(altitude); total = beam + diffuse on horizontal.
                double tot = directNormal * sinAltitude + diffuse;
                return new SunEnergyStep(directNormal, diffuse, tot);
            }

            // Custom clearness (synthetic path): scaled GHI with continuous Erbs DHI fraction.
            double baseGhi = ComputeAirMassClearSkyGhi(sinAltitude, dayOfYear);
            // With the sun overhead near 1 January and CrystalClear: GHI is about 1035 and the
            // extraterrestrial value about 1412, so kt is about 0.73. The diffuse fraction is then
            // about 0.2, and the rest is beam.
            double ghi = baseGhi * GetSyntheticSkyScale(sky);

            double extraterrestrialHorizontal = ComputeExtraterrestrialHorizontalIrradiance(sinAltitude, dayOfYear);
            double clearnessIndex = extraterrestrialHorizontal > 1e-6 ? ghi / extraterrestrialHorizontal : 0d;
            double diffuseFraction = EstimateDiffuseFraction(clearnessIndex);

            double diffuseH = ghi * diffuseFraction;
            // Beam on the horizontal is divided by sin(altitude) to give direct normal, matching
            // the first value of the weather path; the total stays the scaled GHI.
            double directH2 = sinAltitude > 1e-6
                ? Math.Max(0d, ghi - diffuseH) / sinAltitude
                : 0d;

            double directHeight = directH2 * stepHours / 1000d;
            double diffuseHeight = diffuseH * stepHours / 1000d;
            double totalHeight = ghi * stepHours / 1000d;
            return new SunEnergyStep(directHeight, diffuseHeight, totalHeight);
        }

        /// <summary>
        /// Rotates every vector from the helper in place by ProjectNorthDegrees;
        /// numMorningDirections passes through unchanged.
        /// </summary>
        private Vector3f[] GenerateProjectSunVectors(double latitude, double longitude, int month, int day,
            int startHour, int endHour, out int numMorningDirections, int minuteStep,
            SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            var apparent = Helpers.GenerateSunVectors(latitude, longitude, month, day, startHour, endHour, out numMorningDirections, minuteStep, timeMode);
            double northDegrees = ProjectNorthDegrees;
            for (int i = 0; i < apparent.Length; i++)
                apparent[i] = Helpers.ApplyProjectNorthRotation(apparent[i], northDegrees);
            return apparent;
        }

        /// <summary>
        /// Builds the patches band by band, filling the array with a running cursor, so
        /// TregenzaSkyPatchCount must equal the sum of TregenzaBandCounts.
        /// </summary>
        private TregenzaSkyPatch[] GenerateProjectTregenzaSkyPatches()
        {
            var patches = new TregenzaSkyPatch[TregenzaSkyPatchCount];
            double northDegrees = ProjectNorthDegrees;
            int cursor = 0;

            for (int bandIndex = 0; bandIndex < TregenzaBandCounts.Length; bandIndex++)
            {
                int patchCount = TregenzaBandCounts[bandIndex];
                double lowerAltitudeRadians = TregenzaBandLowerAltitudeDegrees[bandIndex] * Math.PI / 180.0;
                double upperAltitudeRadians = TregenzaBandUpperAltitudeDegrees[bandIndex] * Math.PI / 180.0;
                // Exact solid angle of the band split evenly by azimuth, 2π/n × (sin upper − sin
                // lower). A band from 0° to 12° with 30 patches gives 2π/30 × sin 12° ≈ 0.0435 sr.
                double patchSolidAngle = 2.0 * Math.PI / patchCount *
                    (Math.Sin(upperAltitudeRadians) - Math.Sin(lowerAltitudeRadians));

                // The last band is represented by the zenith, and every other band by its mid
                // altitude.
                double representativeAltitudeRadians = bandIndex == TregenzaBandCounts.Length - 1
                    ? Math.PI / 2.0
                    : ((TregenzaBandLowerAltitudeDegrees[bandIndex] + TregenzaBandUpperAltitudeDegrees[bandIndex]) * 0.5) * Math.PI / 180.0;
                double sinAltitude = Math.Sin(representativeAltitudeRadians);
                double cosAltitude = Math.Cos(representativeAltitudeRadians);

                for (int patchIndex = 0; patchIndex < patchCount; patchIndex++)
                {
                    // Azimuth runs from +X toward +Y in equal steps before the north rotation is
                    // applied.
                    double azimuthRadians = 2.0 * Math.PI * patchIndex / patchCount;
                    var vector = new Vector3f(
                        (float)(cosAltitude * Math.Cos(azimuthRadians)),
                        (float)(cosAltitude * Math.Sin(azimuthRadians)),
                        (float)sinAltitude);

                    vector = Helpers.ApplyProjectNorthRotation(vector, northDegrees);
                    patches[cursor++] = new TregenzaSkyPatch(vector, patchSolidAngle, bandIndex, patchIndex, patchCount);
                }
            }

            return patches;
        }

        /// <summary>
        /// Perez-form clearness from DNI, DHI and zenith, clamped to 1..12.01; a DHI near zero
        /// returns the upper bound. With DHI 100, DNI 400 and zenith 0, it gives (500/100)/1 = 5.
        /// </summary>
        private static double PerezSkyClearness(double directNormalIrradiance, double diffuseHorizontalIrradiance, double sunZenithRadians)
        {
            if (diffuseHorizontalIrradiance <= 1e-6)
                return 12.01;

            double zenithCubed = sunZenithRadians * sunZenithRadians * sunZenithRadians;
            double numerator = (diffuseHorizontalIrradiance + directNormalIrradiance) / diffuseHorizontalIrradiance + 1.041 * zenithCubed;
            double denominator = 1.0 + 1.041 * zenithCubed;
            return Math.Clamp(numerator / denominator, 1.0, 12.01);
        }

        /// <summary>
        /// Zenith degrees are clamped to 0..89 for the correction term only; with the sun overhead
        /// the result is about 1.
        /// </summary>
        private static double PerezAirMass(double sunZenithRadians)
        {
            double zenithDegrees = Math.Clamp(sunZenithRadians * 180.0 / Math.PI, 0, 89.0);
            double denominator = Math.Cos(sunZenithRadians) + 0.15 * Math.Pow(93.885 - zenithDegrees, -1.253);
            return 1.0 / denominator;
        }

        #endregion
    }
}
