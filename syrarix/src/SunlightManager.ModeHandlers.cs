/*
 * Turns property changes on the sunlight analysis settings into the right amount of work: a
 * redraw, a recolor, or a full analysis run. InitializeEventHandlers attaches one handler per
 * binding and DisposeEventHandlers detaches the same set. Most handlers first filter on the
 * changed property name. They then set the shared flags _pendingSunVectorsUpdate,
 * _pendingColorsUpdate and _recolorizeOnly, which tell the next run how much to recompute, and
 * call TriggerAnalysis when Toggle is active. In calendar-day (seasonal) analysis, handlers also
 * save or restore the day-mode hour range in _dayModeStartHour/_dayModeEndHour and reset or
 * restore seasonal playback when an input changes.
 */
using System.Collections.Immutable;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using Rhino;
using Rhino.UI;
using System.Collections.Concurrent;
using System;
using System.Linq;
using System.Reactive.Concurrency;
using Eto.Forms;
using Label = Eto.Forms.Label;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry.Intersect;
using SkiaSharp;
using Enum = System.Enum;
using Forms = Eto.Forms;
using Mesh = Rhino.Geometry.Mesh;
using syrarix.UI;
using PixelFormat = Eto.Drawing.PixelFormat;

namespace syrarix;


internal partial class SunlightManager : AnalysisManager, ISunlightManager
{
    /// <summary>
    /// Reacts only to CurrentValue changes of the global project north. A rotation moves every sun
    /// direction, so the sun vectors are regenerated here and both pending flags are set before the
    /// run or redraw.
    /// </summary>
    private void ProjectNorth_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
        {
            return;
        }

        // A seasonal recording made under the old north no longer matches the inputs, so it is
        // reset before anything else is recomputed.
        if (IsSeasonalAnalysisModeActive())
        {
            ResetSeasonalAnalysisForInputChange();
        }

        InvalidateCurrentAnalysisRun();

        GenerateSunVectors();
        _pendingSunVectorsUpdate = true;
        _pendingColorsUpdate = true;

        RefreshConduitEnabled();

        // With analysis off, only the display is refreshed. With it on, a run starts with a fresh
        // default argument object rather than one describing changed objects, so the pending flags
        // drive the recalculation.
        if (!Toggle.Active)
        {
            AnalysisViewportUpdateScheduler.RequestRedraw();
        }
        else
        {
            TriggerAnalysis(new ObjectManagementEventArgs());
        }
    }

    /// <summary>
    /// Every subscription added here has a matching removal in DisposeEventHandlers. An event
    /// publisher keeps a reference to its subscriber, so a binding added here without the removal
    /// there keeps calling into this manager after disposal.
    /// </summary>
    protected override void InitializeEventHandlers()
    {
        // Seeds the count from the current custom shadow set, so the UI shows the right number
        // before any change event arrives.
        SelectedObjectCount.CurrentValue = _customShadowGuids.Count;

        Toggle.PropertyChanged += IsSunlightActive_PropertyChanged;
        ShadowMode.PropertyChanged += ShadowMode_PropertyChanged;
        Gradient.PropertyChanged += Gradient_PropertyChanged;
        // The filter ends of Gradient, EnergyGradient and their start/end pairs all share
        // Filter_PropertyChanged.
        Gradient.FilterStart.PropertyChanged += Filter_PropertyChanged;
        Gradient.FilterEnd.PropertyChanged += Filter_PropertyChanged;
        Resolution.PropertyChanged += Resolution_PropertyChanged;
        TemporalResolution.PropertyChanged += TemporalResolution_PropertyChanged;
        DoubleSidedAnalysis.PropertyChanged += DoubleSidedAnalysis_PropertyChanged;
        ReceiverCoverDistance.PropertyChanged += ReceiverCoverDistance_PropertyChanged;
        // Three color bindings share one handler that only redraws and never re-runs the analysis.
        ShadowColor.PropertyChanged += ShadowColor_PropertyChanged;
        SelectedShadowColor.PropertyChanged += ShadowColor_PropertyChanged;
        NeutralColor.PropertyChanged += ShadowColor_PropertyChanged;
        MultipleColorsMode.PropertyChanged += MultipleColorsMode_PropertyChanged;
        FocusShadowAddedOnly.PropertyChanged += FocusShadowAddedOnly_PropertyChanged;
        MorningColor.PropertyChanged += DualColor_PropertyChanged;
        AfternoonColor.PropertyChanged += DualColor_PropertyChanged;
        DualColorGradient.FilterStart.PropertyChanged += DualColorFilter_PropertyChanged;
        DualColorGradient.FilterEnd.PropertyChanged += DualColorFilter_PropertyChanged;
        ShowSunPath.PropertyChanged += SunPathVisualization_PropertyChanged;
        SunPathColor.PropertyChanged += SunPathVisualization_PropertyChanged;
        SunPathChartColor.PropertyChanged += SunPathVisualization_PropertyChanged;
        SunPathRadius.PropertyChanged += SunPathVisualization_PropertyChanged;
        SunPathArrowLength.PropertyChanged += SunPathVisualization_PropertyChanged;
        EnergyMode.PropertyChanged += EnergyMode_PropertyChanged;
        SkyCondition.PropertyChanged += SkyCondition_PropertyChanged;
        EnergyGradient.PropertyChanged += EnergyGradient_PropertyChanged;
        EnergyGradient.FilterStart.PropertyChanged += Filter_PropertyChanged;
        EnergyGradient.FilterEnd.PropertyChanged += Filter_PropertyChanged;
        PlantingMode.PropertyChanged += PlantingMode_PropertyChanged;
        PlantingSunnyColor.PropertyChanged += PlantingColor_PropertyChanged;
        PlantingPartialShadeColor.PropertyChanged += PlantingColor_PropertyChanged;
        PlantingShadeColor.PropertyChanged += PlantingColor_PropertyChanged;
        PlantingOpenShadeColor.PropertyChanged += PlantingColor_PropertyChanged;
        PlantingMixedColor.PropertyChanged += PlantingColor_PropertyChanged;
        SeasonMode.PropertyChanged += SeasonMode_PropertyChanged;
        MaxSunHours.PropertyChanged += MaxSunHours_PropertyChanged;
        MaxDayEnergy.PropertyChanged += MaxDayEnergy_PropertyChanged;
        MaxSeasonalHours.PropertyChanged += MaxSeasonalRange_PropertyChanged;
        MaxSeasonalEnergy.PropertyChanged += MaxSeasonalRange_PropertyChanged;

        // Every binding in timeBindings reports through the same TimePropertyChanged handler.
        foreach (var binding in timeBindings)
        {
            binding.PropertyChanged += TimePropertyChanged;
        }

        TimelinePosition.PropertyChanged += TimelinePosition_PropertyChanged;
        IsLive.PropertyChanged += IsLive_PropertyChanged;

        // GlobalSettings or its ProjectNorth may be null. In that case no north handler is
        // attached, and the same check guards the removal.
        if (SyrarixData.GlobalSettings?.ProjectNorth != null)
        {
            SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged += ProjectNorth_PropertyChanged;
        }

        // Paired with the Unregister call at the end of DisposeEventHandlers.
        Telemetry.UsageLogger.Instance.Register(this);
    }

    /// <summary>
    /// Mirrors InitializeEventHandlers binding for binding, so each handler attached there is
    /// detached exactly once here.
    /// </summary>
    protected override void DisposeEventHandlers()
    {
        Toggle.PropertyChanged -= IsSunlightActive_PropertyChanged;
        ShadowMode.PropertyChanged -= ShadowMode_PropertyChanged;
        Gradient.PropertyChanged -= Gradient_PropertyChanged;
        Gradient.FilterStart.PropertyChanged -= Filter_PropertyChanged;
        Gradient.FilterEnd.PropertyChanged -= Filter_PropertyChanged;
        Resolution.PropertyChanged -= Resolution_PropertyChanged;
        TemporalResolution.PropertyChanged -= TemporalResolution_PropertyChanged;
        DoubleSidedAnalysis.PropertyChanged -= DoubleSidedAnalysis_PropertyChanged;
        ReceiverCoverDistance.PropertyChanged -= ReceiverCoverDistance_PropertyChanged;
        ShadowColor.PropertyChanged -= ShadowColor_PropertyChanged;
        SelectedShadowColor.PropertyChanged -= ShadowColor_PropertyChanged;
        NeutralColor.PropertyChanged -= ShadowColor_PropertyChanged;
        MultipleColorsMode.PropertyChanged -= MultipleColorsMode_PropertyChanged;
        FocusShadowAddedOnly.PropertyChanged -= FocusShadowAddedOnly_PropertyChanged;
        MorningColor.PropertyChanged -= DualColor_PropertyChanged;
        AfternoonColor.PropertyChanged -= DualColor_PropertyChanged;
        DualColorGradient.FilterStart.PropertyChanged -= DualColorFilter_PropertyChanged;
        DualColorGradient.FilterEnd.PropertyChanged -= DualColorFilter_PropertyChanged;
        ShowSunPath.PropertyChanged -= SunPathVisualization_PropertyChanged;
        SunPathColor.PropertyChanged -= SunPathVisualization_PropertyChanged;
        SunPathChartColor.PropertyChanged -= SunPathVisualization_PropertyChanged;
        SunPathRadius.PropertyChanged -= SunPathVisualization_PropertyChanged;
        SunPathArrowLength.PropertyChanged -= SunPathVisualization_PropertyChanged;
        EnergyMode.PropertyChanged -= EnergyMode_PropertyChanged;
        SkyCondition.PropertyChanged -= SkyCondition_PropertyChanged;
        EnergyGradient.PropertyChanged -= EnergyGradient_PropertyChanged;
        EnergyGradient.FilterStart.PropertyChanged -= Filter_PropertyChanged;
        EnergyGradient.FilterEnd.PropertyChanged -= Filter_PropertyChanged;
        PlantingMode.PropertyChanged -= PlantingMode_PropertyChanged;
        PlantingSunnyColor.PropertyChanged -= PlantingColor_PropertyChanged;
        PlantingPartialShadeColor.PropertyChanged -= PlantingColor_PropertyChanged;
        PlantingShadeColor.PropertyChanged -= PlantingColor_PropertyChanged;
        PlantingOpenShadeColor.PropertyChanged -= PlantingColor_PropertyChanged;
        PlantingMixedColor.PropertyChanged -= PlantingColor_PropertyChanged;
        SeasonMode.PropertyChanged -= SeasonMode_PropertyChanged;
        MaxSunHours.PropertyChanged -= MaxSunHours_PropertyChanged;
        MaxDayEnergy.PropertyChanged -= MaxDayEnergy_PropertyChanged;
        MaxSeasonalHours.PropertyChanged -= MaxSeasonalRange_PropertyChanged;
        MaxSeasonalEnergy.PropertyChanged -= MaxSeasonalRange_PropertyChanged;

        foreach (var binding in timeBindings)
        {
            binding.PropertyChanged -= TimePropertyChanged;
        }

        TimelinePosition.PropertyChanged -= TimelinePosition_PropertyChanged;
        IsLive.PropertyChanged -= IsLive_PropertyChanged;

        if (SyrarixData.GlobalSettings?.ProjectNorth != null)
        {
            SyrarixData.GlobalSettings.ProjectNorth.PropertyChanged -= ProjectNorth_PropertyChanged;
        }

        Telemetry.UsageLogger.Instance.Unregister(this);
    }

    /// <summary>
    /// Handles any property name, so every change on ShadowColor, SelectedShadowColor or
    /// NeutralColor causes a redraw only.
    /// </summary>
    private void ShadowColor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// Reacts only to Active. Statistics from the previous mode are cleared, and both pending flags
    /// are set because switching modes changes which sun vectors and colors apply.
    /// </summary>
    private void ShadowMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        ClearStatisticsAndInvalidate();

        _pendingSunVectorsUpdate = true;
        _pendingColorsUpdate = true;

        // Three cases. Entering shadow mode with season mode on and a saved range (NaN means none
        // saved) restores the range. Leaving shadow mode into seasonal analysis saves the range
        // first. Any other case just reapplies the hour constraints.
        if (ShadowMode.Active)
        {
            if (SeasonMode.Active && !double.IsNaN(_dayModeStartHour) && !double.IsNaN(_dayModeEndHour))
            {
                // Coming back from Calendar Day Analysis – restore the saved hour range.
                RestoreDayModeHourRange();
            }
            else
            {
                UpdateShadowHourConstraints();
            }
        }
        else if (IsSeasonalAnalysisModeActive())
        {
            // Starting Calendar Day Analysis – save the user's hour range.
            _dayModeStartHour = StartHour.CurrentValue;
            // The range is captured before UpdateShadowHourConstraints runs, so whatever that call
            // writes into StartHour/EndHour is not what gets stored.
            _dayModeEndHour = EndHour.CurrentValue;
            UpdateShadowHourConstraints();
            ResetSeasonalAnalysisForInputChange();
        }
        else
        {
            UpdateShadowHourConstraints();
        }

        // The global location time is moved to the active start date and the sync hour. Trees are
        // then updated for the active season, and the returned arguments, which may be null, are
        // passed to the analysis run.
        GetActiveStartDateParts(out var month, out var day);
        Data.SyrarixData.GlobalSettings.LocTime.Date = CreateSolarDateTime(month, day, GetRhinoSunSyncHour());
        var seasonArgs = SceneGeneration.SeasonResolver.ApplyActiveSeasonToAllTrees(false, this);

        RefreshConduitEnabled();

        // RedrawFast is skipped when there is no active document.
        if (!Toggle.Active)
        {
            RhinoDoc.ActiveDoc?.RedrawFast();
        }
        else
        {
            TriggerAnalysis(seasonArgs ?? new ObjectManagementEventArgs());
        }
    }

    /// <summary>
    /// If either side is null, the other is returned as the same instance. Otherwise a new object
    /// ORs each flag, for example BaseMeshChanged true and false gives true, and unites the id
    /// lists. Only these five members are carried over; any others stay at their defaults.
    /// </summary>
    private static ObjectManagementEventArgs MergeAnalysisArgs(ObjectManagementEventArgs a, ObjectManagementEventArgs b) =>
        a == null ? b :
        b == null ? a :
        new ObjectManagementEventArgs
        {
            BaseMeshChanged = a.BaseMeshChanged || b.BaseMeshChanged,
            AnalysisMeshChanged = a.AnalysisMeshChanged || b.AnalysisMeshChanged,
            EmitterChanged = a.EmitterChanged || b.EmitterChanged,
            ChangedObjectIds = MergeIds(a.ChangedObjectIds, b.ChangedObjectIds),
            DeletedObjectIds = MergeIds(a.DeletedObjectIds, b.DeletedObjectIds)
        };

    /// <summary>
    /// An empty or null first list returns the second list, or an empty array if both are null. An
    /// empty second list returns the first list unchanged. Otherwise Distinct keeps the first
    /// occurrence, so [A,B] and [B,C] give [A,B,C].
    /// </summary>
    private static Guid[] MergeIds(Guid[] first, Guid[] second)
    {
        if (first == null || first.Length == 0) return second ?? Array.Empty<Guid>();
        if (second == null || second.Length == 0) return first;
        return first.Concat(second).Distinct().ToArray();
    }

    /// <summary>
    /// Reacts only to Active. The first step handles the hour range: entering seasonal analysis
    /// saves it, leaving both season and shadow mode with a saved range restores it, and every
    /// other case reapplies the constraints.
    /// </summary>
    private void SeasonMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        ClearStatisticsAndInvalidate();

        if (IsSeasonalAnalysisModeActive())
        {
            _dayModeStartHour = StartHour.CurrentValue;
            _dayModeEndHour = EndHour.CurrentValue;
            UpdateShadowHourConstraints();
        }
        else if (!SeasonMode.Active && !ShadowMode.Active && !double.IsNaN(_dayModeStartHour) && !double.IsNaN(_dayModeEndHour))
        {
            RestoreDayModeHourRange();
        }
        else
        {
            UpdateShadowHourConstraints();
        }

        // A paused or completed seasonal run is reused only if its recording still matches the
        // inputs. A successful snapshot restore returns early and skips re-analysis. A mismatch
        // clears playback and snapshots so stale frames are not shown.
        if (IsSeasonalAnalysisModeActive() && (_seasonalAnalysisPaused || _seasonalAnalysisCompleted))
        {
            var seasonalStateMatchesInputs = IsSeasonalRecordingCurrent();
            if (seasonalStateMatchesInputs)
            {
                if (RestoreSeasonalSnapshotForCurrentTimeline())
                {
                    return;
                }
            }
            else
            {
                ResetSeasonalPlaybackState(clearSnapshots: true);
            }
        }

        if (IsSeasonalAnalysisModeActive())
        {
            RefreshSeasonalForecast();
        }

        _pendingSunVectorsUpdate = true;
        _pendingColorsUpdate = true;

        // The trees are updated even when analysis is off, but the manager is passed only when
        // Toggle is active. When off, the handler returns without a redraw.
        var combinedArgs = SceneGeneration.SeasonResolver.ApplyActiveSeasonToAllTrees(false, Toggle.Active ? this : null);
        if (!Toggle.Active)
        {
            return;
        }

        TriggerAnalysis(combinedArgs ?? new ObjectManagementEventArgs());
    }

    /// <summary>
    /// The hour gradient range is taken from AnalysisHours, not from this binding's value.
    /// Notifications are suppressed so the four edits do not each fire Gradient_PropertyChanged.
    /// Whole-hour classes are used, so 12 analysis hours gives 13 classes covering 0 to 12.
    /// </summary>
    private void MaxSunHours_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
        {
            return;
        }

        var dayHours = AnalysisHours;
        Gradient.SuppressNotifications();
        Gradient.Decimal.CurrentValue = 0;
        Gradient.MinValue.CurrentValue = 0;
        Gradient.MaxValue.CurrentValue = dayHours;
        Gradient.ReclassifyGradient(dayHours + 1, _baseGradientStops);
        Gradient.ResumeNotifications();
        // In energy mode, the energy values and their gradient range are recomputed before
        // GenerateColors, so the colors are built from the updated range. The run that follows
        // only recolors.
        if (EnergyMode.Active)
        {
            ComputeEnergy();
            UpdateEnergyGradientRange();
        }
        GenerateColors();
        _recolorizeOnly = true;
        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    /// <summary>
    /// Ignored in season mode, where the seasonal maxima drive the energy gradient.
    /// </summary>
    private void MaxDayEnergy_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
        {
            return;
        }

        if (SeasonMode.Active)
        {
            return;
        }

        _energyGradientMax = MaxDayEnergy.CurrentValue;
        // The cast truncates, so a maximum of 850.7 gives 851 classes while MaxValue stays at
        // 850.7.
        var dayValues = (int)_energyGradientMax + 1;
        EnergyGradient.SuppressNotifications();
        EnergyGradient.Decimal.CurrentValue = 0;
        EnergyGradient.MinValue.CurrentValue = 0;
        EnergyGradient.MaxValue.CurrentValue = _energyGradientMax;
        EnergyGradient.ReclassifyGradient(dayValues, _baseEnergyGradientStops);
        EnergyGradient.ResumeNotifications();
        GenerateColors();
        _recolorizeOnly = true;
        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    private void MaxSeasonalRange_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
        {
            return;
        }

        // Changes made while _applyingSeasonalForecast is set are not treated as user edits, so
        // those writes do not switch off the automatic range.
        if (!SeasonMode.Active || _applyingSeasonalForecast)
        {
            return;
        }

        // A user edit turns off the auto range. Both maxima are stored, but only the gradient for
        // the current energy or hours mode is updated.
        _seasonalRangeIsAuto = false;
        _seasonalMaxHours = MaxSeasonalHours.CurrentValue;
        _seasonalMaxEnergy = MaxSeasonalEnergy.CurrentValue;

        if (EnergyMode.Active)
        {
            EnergyGradient.SuppressNotifications();
            EnergyGradient.Decimal.CurrentValue = 0;
            EnergyGradient.MaxValue.CurrentValue = _seasonalMaxEnergy;
            EnergyGradient.ResumeNotifications();
        }
        else
        {
            Gradient.SuppressNotifications();
            Gradient.Decimal.CurrentValue = 0;
            Gradient.MaxValue.CurrentValue = _seasonalMaxHours;
            Gradient.ResumeNotifications();
        }

        GenerateColors();
        // If the completed seasonal results can be recolored in place, no run is needed. Otherwise
        // a recolor-only run is requested.
        if (TryRecolorCompletedSeasonalResults())
        {
            return;
        }

        _recolorizeOnly = true;
        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    /// <summary>
    /// Any property change triggers a run regardless of Toggle, while statistics are cleared only
    /// when Active changes.
    /// </summary>
    private void MultipleColorsMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BooleanBinding.Active))
        {
            ClearStatisticsAndInvalidate();
        }
        _pendingColorsUpdate = true;
        RefreshConduitEnabled();
        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    private void FocusShadowAddedOnly_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        // A run is needed only when analysis is on and a single shadow hour is shown. Otherwise a
        // redraw is enough.
        if (Toggle.Active && IsSingleShadowHourMode)
        {
            TriggerAnalysis(new ObjectManagementEventArgs());
            return;
        }

        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    private void DoubleSidedAnalysis_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        // Cached back-face results are dropped so results computed under the other sidedness
        // setting are not reused.
        ClearBackResults(AnalysisMeshesCache);

        if (IsSeasonalAnalysisModeActive())
        {
            ResetSeasonalAnalysisForInputChange();
        }

        if (!Toggle.Active)
        {
            RhinoDoc.ActiveDoc?.RedrawFast();
        }
        else
        {
            TriggerAnalysis(new ObjectManagementEventArgs());
        }
    }

    private void ReceiverCoverDistance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
        {
            return;
        }

        HandleReceiverEligibilityInputChanged(markCoverageDirty: true);
    }

    /// <summary>
    /// Shared by receiver-eligibility inputs. markCoverageDirty is passed straight through, and the
    /// run marks the analysis mesh as changed rather than using default arguments.
    /// </summary>
    private void HandleReceiverEligibilityInputChanged(bool markCoverageDirty)
    {
        MarkReceiverEligibilityDirty(markCoverageDirty);
        ClearBackResults(AnalysisMeshesCache);

        if (IsSeasonalAnalysisModeActive())
        {
            ResetSeasonalAnalysisForInputChange();
        }

        if (!Toggle.Active)
        {
            RhinoDoc.ActiveDoc?.RedrawFast();
        }
        else
        {
            TriggerAnalysis(new ObjectManagementEventArgs { AnalysisMeshChanged = true });
        }
    }
    /// <summary>
    /// Any property change on the morning or afternoon color rebuilds the dual-color gradient and
    /// starts a run regardless of Toggle.
    /// </summary>
    private void DualColor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RebuildDualColorGradient();
        _pendingColorsUpdate = true;
        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    private void DualColorFilter_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    /// <summary>
    /// The handler is shared by boolean, numeric and color bindings, so each kind's value property
    /// is accepted. Only the display changes, so no analysis is run.
    /// </summary>
    private void SunPathVisualization_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active)
            && e.PropertyName != nameof(NumericalBinding.CurrentValue)
            && e.PropertyName != nameof(ColorBinding.Color))
        {
            return;
        }

        RefreshConduitEnabled();
        RhinoDoc.ActiveDoc?.RedrawFast();
    }

    private void EnergyMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        ClearStatisticsAndInvalidate();
        // In seasonal analysis, the recording is reset and vectors are left to the pending flags.
        // Otherwise the sun vectors are regenerated immediately for the new mode.
        if (IsSeasonalAnalysisModeActive())
        {
            _pendingColorsUpdate = true;
            ResetSeasonalAnalysisForInputChange();
        }
        else
        {
            GenerateSunVectors();
            _pendingColorsUpdate = true;
        }

        if (!Toggle.Active)
        {
            return;
        }

        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    private void PlantingMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        ClearStatisticsAndInvalidate();
        // The seasonal condition is written inline here as season on and shadow off. The sun
        // vectors are regenerated in both cases.
        if (SeasonMode.Active && !ShadowMode.Active)
        {
            _pendingColorsUpdate = true;
            ResetSeasonalAnalysisForInputChange();
        }
        GenerateSunVectors();
        _pendingColorsUpdate = true;

        if (!Toggle.Active)
        {
            return;
        }

        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    private void PlantingColor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ColorBinding.Color))
        {
            return;
        }

        // Planting colors matter only while planting mode is active. A change recolors existing
        // results without recomputing them.
        if (!IsPlantingModeActive)
        {
            return;
        }

        GenerateColors();
        _recolorizeOnly = true;
        TriggerAnalysis(new ObjectManagementEventArgs());
    }

    private void SkyCondition_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
        {
            return;
        }

        // Three cases. In season mode, the work is deferred through the pending flags, and the
        // recording is reset only for seasonal energy analysis. In energy mode without shadow
        // mode, the sun vectors are regenerated for a full run. Otherwise, for example with all
        // three modes off, energy is recomputed and results are only recolored.
        if (SeasonMode.Active)
        {
            _pendingSunVectorsUpdate = true;
            _pendingColorsUpdate = true;
            if (IsSeasonalAnalysisModeActive() && EnergyMode.Active)
            {
                ResetSeasonalAnalysisForInputChange();
            }
        }
        else if (EnergyMode.Active && !ShadowMode.Active)
        {
            GenerateSunVectors();
            _recolorizeOnly = false;
        }
        else
        {
            ComputeEnergy();
            UpdateEnergyGradientRange();
            GenerateColors();
            _recolorizeOnly = true;
        }

        if (!Toggle.Active)
        {
            return;
        }

        TriggerAnalysis(new ObjectManagementEventArgs());
    }
}
