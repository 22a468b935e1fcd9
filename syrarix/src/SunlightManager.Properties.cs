/*
 * Holds the sunlight analysis settings as bindings with their defaults, ranges and steps, along
 * with private runtime state: dirty flags, locks and caches keyed by Guid. The constructor takes
 * the initial date from the default start month, day and hour, and copies the gradient stops as
 * base lists. It then scales the sunlight gradient to MaxSunHours and constrains the shadow hour.
 * SyncWithRhinoSun and SetDateRange write new date and hour values while a guard flag is raised,
 * then regenerate or reapply the time change. OnPresetApplied refreshes the copied stops and marks
 * sun vectors, colors and receiver eligibility as pending after a preset replaces the bindings.
 */
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.SceneGeneration;
using syrarix.Telemetry;

namespace syrarix
{
    internal partial class SunlightManager : AnalysisManager, ISunlightManager
    {
        #region Properties

        /// <summary>
        /// Get-only, so this binding instance lasts as long as the manager; unlike the settings
        /// below it carries neither Persistable nor LogUsage.
        /// </summary>
        public NumericalBinding SelectedObjectCount { get; } = new NumericalBinding 
        { 
            CurrentValue = 0, 
            MinValue = 0, 
            MaxValue = 100000 
        };

        /// <summary>
        /// Enabled returns this flag, and SyncWithRhinoSun only triggers an analysis when it is
        /// active.
        /// </summary>
        [LogUsage("Sunlight_Toggle")] 
        [Persistable] public BooleanBinding Toggle { get; private set; } = new() { Active = false };
        /// <summary>
        /// With MultipleColorsMode off this selects single shadow hour mode; it also disables
        /// planting mode, because IsPlantingModeActive requires ShadowMode to be off.
        /// </summary>
        [LogUsage("Sunlight_ShadowMode")] 
        [Persistable] public BooleanBinding ShadowMode { get; private set; } = new() { Active = false };
        /// <summary>
        /// The defaults of month 6, day 21 and hour 8 are what the constructor turns into
        /// InitialDate.
        /// </summary>
        [LogUsage("Sunlight_StartMonth")]  
        [Persistable] public NumericalBinding StartMonth { get; private set; } = new() { Name = Strings.Month_Label, MinValue = 1, MaxValue = 12, CurrentValue = 6, Increment = 1 };
        [LogUsage("Sunlight_StartDay")]    
        [Persistable] public NumericalBinding StartDay { get; private set; } = new() { Name = Strings.Day_Label, MinValue = 1, MaxValue = 31, CurrentValue = 21, Increment = 1 };
        /// <summary>
        /// StartHour and EndHour define a window that may wrap past midnight: SyncWithRhinoSun
        /// takes its length as (end - start + 24) % 24, so 8 to 20 gives 12 hours and 22 to 2 gives
        /// 4.
        /// </summary>
        [LogUsage("Sunlight_StartHour")]   
        [Persistable] public NumericalBinding StartHour { get; private set; } = new() { Name = Strings.Hours_Label, MinValue = 0, MaxValue = 23, CurrentValue = 8, Increment = 1 };
        [LogUsage("Sunlight_EndHour")]     
        [Persistable] public NumericalBinding EndHour { get; private set; } = new() { Name = Strings.Hours_Label, MinValue = 0, MaxValue = 23, CurrentValue = 20, Increment = 1 };
        /// <summary>
        /// Used instead of StartHour when syncing with the Rhino sun in single shadow hour mode.
        /// </summary>
        [LogUsage("Sunlight_ShadowHour")]  
        [Persistable] public NumericalBinding ShadowHour { get; private set; } = new() { Name = Strings.Hours_Label, MinValue = 0, MaxValue = 23, CurrentValue = 11, Increment = 1 };
        [LogUsage("Sunlight_Resolution")]  
        [Persistable] public NumericalBinding Resolution { get; private set; } = new() { Name = Strings.Resolution_Label, MinValue = 0.2, MaxValue = 2.5, CurrentValue = 1, Increment = 0.1, Unit = Unit.Meter };
        /// <summary>
        /// Ranges from 10 to 60 minutes in steps of 10, so the only reachable values are 10, 20,
        /// 30, 40, 50 and 60.
        /// </summary>
        [LogUsage("Sunlight_TemporalResolution")] 
        [Persistable] public NumericalBinding TemporalResolution { get; private set; } = new() { Name = Strings.TemporalResolution_Label, MinValue = 10, MaxValue = 60, CurrentValue = 60, Increment = 10, Unit = Unit.Minute};
        [LogUsage("Sunlight_DoubleSidedAnalysis")] 
        [Persistable] public BooleanBinding DoubleSidedAnalysis { get; private set; } = new() { Active = false };
        [LogUsage("Sunlight_ReceiverCoverDistance")] 
        [Persistable] public NumericalBinding ReceiverCoverDistance { get; private set; } = new() { Name = "Max gap", MinValue = 0, MaxValue = 5, CurrentValue = 1, Increment = 0.1, Unit = Unit.Meter };
        [LogUsage("Sunlight_Gradient")]    
        [Persistable] public GradientBinding Gradient { get; private set; } = GradientDefaults.CreateSunlight();
        /// <summary>
        /// FromArgb with four arguments takes alpha first, so these two shadow colors are drawn at
        /// alpha 180 of 255; the three-argument NeutralColor is fully opaque.
        /// </summary>
        [LogUsage("Sunlight_ShadowColor")] 
        [Persistable] public ColorBinding ShadowColor { get; private set; } = new(Color.FromArgb(180, 80, 80, 80));
        [LogUsage("Sunlight_SelectedShadowColor")] 
        [Persistable] public ColorBinding SelectedShadowColor { get; private set; } = new(Color.FromArgb(180, 220, 100, 180));
        [LogUsage("Sunlight_NeutralColor")] 
        [Persistable] public ColorBinding NeutralColor { get; private set; } = new(Color.FromArgb(210, 210, 210));

        /// <summary>
        /// When active, IsSingleShadowHourMode is false even with ShadowMode on, which also hides
        /// the sun path and makes Rhino sun sync move StartHour and EndHour instead of ShadowHour.
        /// </summary>
        [LogUsage("Sunlight_MultipleColorsMode")] 
        [Persistable] public BooleanBinding MultipleColorsMode { get; private set; } = new() { Active = false};
        [LogUsage("Sunlight_FocusShadowAddedOnly")] 
        [Persistable] public BooleanBinding FocusShadowAddedOnly { get; private set; } = new() { Active = true};
        [LogUsage("Sunlight_MorningColor")] 
        [Persistable] public ColorBinding MorningColor { get; private set; } = new ColorBinding(Color.FromArgb(121, 106, 177));
        [LogUsage("Sunlight_AfternoonColor")] 
        [Persistable] public ColorBinding AfternoonColor { get; private set; } = new ColorBinding(Color.FromArgb(230, 137, 131));
        /// <summary>
        /// Carries no attributes, yet it is listed among the preset binding names, and
        /// OnPresetApplied rebuilds it with RebuildDualColorGradient.
        /// </summary>
        public GradientBinding DualColorGradient { get; private set; } = GradientDefaults.CreateSunlightDualColor();
        /// <summary>
        /// The sun path is only drawn when Toggle, this flag and single shadow hour mode are all
        /// active (see IsSunPathDisplayActive).
        /// </summary>
        [LogUsage("Sunlight_ShowSunPath")]
        [Persistable] public BooleanBinding ShowSunPath { get; private set; } = new() { Active = false };
        [LogUsage("Sunlight_SunPathColor")]
        [Persistable] public ColorBinding SunPathColor { get; private set; } = new(Color.FromArgb(235, 255, 166, 79));
        [LogUsage("Sunlight_SunPathChartColor")]
        [Persistable] public ColorBinding SunPathChartColor { get; private set; } = new(Color.FromArgb(245, 245, 245));
        [LogUsage("Sunlight_SunPathRadius")]
        [Persistable] public NumericalBinding SunPathRadius { get; private set; } = new()
        {
            Name = "Sun path radius",
            MinValue = 5,
            MaxValue = 500,
            CurrentValue = 50,
            Increment = 5,
            Unit = Unit.Meter
        };
        [LogUsage("Sunlight_SunPathArrowLength")]
        [Persistable] public NumericalBinding SunPathArrowLength { get; private set; } = new()
        {
            Name = "Sun path arrow length",
            MinValue = 1,
            MaxValue = 500,
            CurrentValue = 40,
            Increment = 5,
            Unit = Unit.Meter
        };
        private double _energyGradientMax = 10;
        [LogUsage("Sunlight_EnergyMode")] 
        [Persistable] public BooleanBinding EnergyMode { get; private set; } = new() { Active = false };
        [LogUsage("Sunlight_SkyCondition")]
        [Persistable] public NumericalBinding SkyCondition { get; private set; } = new() { Name = "Sky", MinValue = 0, MaxValue = 3, CurrentValue = 3, Increment = 1 };
        /// <summary>
        /// Has LogUsage but no Persistable; the constructor and OnPresetApplied copy its stops into
        /// _baseEnergyGradientStops.
        /// </summary>
        [LogUsage("Sunlight_EnergyGradient")] 
        public GradientBinding EnergyGradient { get; private set; } = GradientDefaults.CreateSunlightEnergy();
        /// <summary>
        /// Only in effect while ShadowMode is off, through IsPlantingModeActive.
        /// </summary>
        [LogUsage("Sunlight_PlantingMode")] 
        [Persistable] public BooleanBinding PlantingMode { get; private set; } = new() { Active = false };
        [LogUsage("Sunlight_PlantingSunnyColor")] 
        [Persistable] public ColorBinding PlantingSunnyColor { get; private set; } = new(Color.FromArgb(240, 197, 80));
        [LogUsage("Sunlight_PlantingPartialShadeColor")] 
        [Persistable] public ColorBinding PlantingPartialShadeColor { get; private set; } = new(Color.FromArgb(168, 198, 108));
        [LogUsage("Sunlight_PlantingShadeColor")] 
        [Persistable] public ColorBinding PlantingShadeColor { get; private set; } = new(Color.FromArgb(56, 96, 74));
        [LogUsage("Sunlight_PlantingOpenShadeColor")] 
        [Persistable] public ColorBinding PlantingOpenShadeColor { get; private set; } = new(Color.FromArgb(118, 142, 162));
        [LogUsage("Sunlight_PlantingMixedColor")] 
        [Persistable] public ColorBinding PlantingMixedColor { get; private set; } = new(Color.FromArgb(214, 138, 100));
        
        [LogUsage("Sunlight_SeasonMode")] 
        [Persistable] public BooleanBinding SeasonMode { get; private set; } = new() { Active = false };
        /// <summary>
        /// SetDateRange writes these season start bindings, rather than StartMonth and StartDay,
        /// whenever an end month or end day is passed.
        /// </summary>
        [LogUsage("Sunlight_SeasonStartMonth")] 
        [Persistable] public NumericalBinding SeasonStartMonth { get; private set; } = new() { Name = Strings.Month_Label, MinValue = 1, MaxValue = 12, CurrentValue = 3, Increment = 1 };
        [LogUsage("Sunlight_SeasonStartDay")] 
        [Persistable] public NumericalBinding SeasonStartDay { get; private set; } = new() { Name = Strings.Day_Label, MinValue = 1, MaxValue = 31, CurrentValue = 20, Increment = 1 };
        /// <summary>
        /// EndMonth and EndDay are read by every SetDateRange call to detect changes, but each is
        /// written only when its argument is supplied.
        /// </summary>
        [LogUsage("Sunlight_EndMonth")]    
        [Persistable] public NumericalBinding EndMonth { get; private set; } = new() { Name = Strings.Month_Label, MinValue = 1, MaxValue = 12, CurrentValue = 9, Increment = 1 };
        [LogUsage("Sunlight_EndDay")]      
        [Persistable] public NumericalBinding EndDay { get; private set; } = new() { Name = Strings.Day_Label, MinValue = 1, MaxValue = 31, CurrentValue = 22, Increment = 1 };
        /// <summary>
        /// The constructor copies this value into Gradient.MaxValue, so the default sunlight
        /// gradient tops out at 11 hours.
        /// </summary>
        [LogUsage("Sunlight_MaxSunHours")] 
        [Persistable] public NumericalBinding MaxSunHours { get; private set; } = new() { Name = Strings.MaxSunHours_Label, MinValue = 2, MaxValue = 24, CurrentValue = 11, Increment = 1 };
        [LogUsage("Sunlight_MaxDayEnergy")] 
        [Persistable] public NumericalBinding MaxDayEnergy { get; private set; } = new() { Name = "Max energy", MinValue = 1, MaxValue = 50, CurrentValue = 10, Increment = 1 };
        /// <summary>
        /// The upper bound of 8760 equals 365 × 24, the number of hours in a non-leap year.
        /// </summary>
        [LogUsage("Sunlight_MaxSeasonalHours")] 
        [Persistable] public NumericalBinding MaxSeasonalHours { get; private set; } = new() { Name = "Seasonal hours range", MinValue = 100, MaxValue = 8760, CurrentValue = 1500, Increment = 50 };
        [LogUsage("Sunlight_MaxSeasonalEnergy")] 
        [Persistable] public NumericalBinding MaxSeasonalEnergy { get; private set; } = new() { Name = "Seasonal energy range", MinValue = 100, MaxValue = 5000, CurrentValue = 1000, Increment = 50 };
        [LogUsage("Sunlight_StatisticsExpanded")]
        [Persistable] public BooleanBinding StatisticsExpanded { get; private set; } = new() { Active = false };

#nullable enable
        /// <summary>
        /// These runtime bindings are get-only and not persisted, so presets and saved settings do
        /// not carry them.
        /// </summary>
        public BooleanBinding IsSimulationRunning { get; } = new();
        public BooleanBinding IsLive { get; } = new() { Active = true };
        /// <summary>
        /// Both start with a zero range (min = max = 0), so no duration or position can be chosen
        /// until the range is widened.
        /// </summary>
        public NumericalBinding SimulationDuration { get; } = new() { MinValue = 0, MaxValue = 0, CurrentValue = 0 };
        public NumericalBinding TimelinePosition { get; } = new() { MinValue = 0, MaxValue = 0, CurrentValue = 0 };

        /// <summary>
        /// Starts at -1, a value no zero-based day index takes.
        /// </summary>
        private int _lastDisplayedDayIndex = -1;
#nullable disable
        public MapTileBuffers ShadowMapBuffers { get; private set; } = new();

        /// <summary>
        /// Private properties marked Persistable, so these Guid sets are saved alongside the public
        /// settings.
        /// </summary>
        [Persistable] private HashSet<Guid> _customShadowGuids { get; set; } = [];
        [Persistable] private HashSet<Guid> _creaseEdgeExcludedIds { get; set; } = [];
        
        /// <summary>
        /// Starts true, so the first pass updates the shadow targets.
        /// </summary>
        private bool _pendingShadowTargetsUpdate = true;

        private readonly object _shadowLock = new();
        /// <summary>
        /// Eligibility and coverage both start dirty; OnPresetApplied marks eligibility dirty again
        /// through MarkReceiverEligibilityDirty(true).
        /// </summary>
        private bool _receiverEligibilityDirty = true;
        private bool _receiverCoverageDirty = true;
        /// <summary>
        /// Separate lock object for the receiver eligibility and coverage state declared around it,
        /// kept apart from _shadowLock.
        /// </summary>
        private readonly object _receiverEligibilityLock = new();
        private readonly HashSet<Guid> _receiverCoverageDirtyIds = [];
        private readonly Dictionary<Guid, byte[]> _receiverEligibilityMasks = [];
        private readonly Dictionary<Guid, BoundingBox> _receiverCoverageBounds = [];
        private readonly HashSet<Guid> _receiverTerrainIds = [];

        /// <summary>
        /// NaN until assigned; NaN compares unequal to every number, itself included.
        /// </summary>
        private double _dayModeStartHour = double.NaN;
        private double _dayModeEndHour = double.NaN;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        private int[] _shadowAnalysisEngineIds = Array.Empty<int>();
        private readonly object _sunlightGridLimitWarningLock = new();
        /// <summary>
        /// Read and written under _sunlightGridLimitWarningLock and starts empty.
        /// </summary>
        private string _lastSunlightGridLimitWarningKey = string.Empty;

        private readonly object _annualDailyEnergyLock = new();
        private bool _seasonalRangeIsAuto = true;

        /// <summary>
        /// Volatile, so a write on one thread is visible to reads on other threads without taking a
        /// lock; it starts at -1.
        /// </summary>
        private volatile int _pendingScrubDayIndex = -1;

        #endregion

        public SunlightManager()
        {
            // Built from the default bindings (June 21, hour 8) before anything else reads the
            // date.
            InitialDate = CreateSolarDateTime((int)StartMonth.CurrentValue, (int)StartDay.CurrentValue, (int)StartHour.CurrentValue);
            _conduit = new SunlightConduit();
            // Each stop is copied into a new GradientStop, so later changes to the live gradient's
            // stops leave these base lists unchanged.
            _baseGradientStops = Gradient.Stops.Select(s => new GradientStop(s.Position, s.Color)).ToList();
            _baseEnergyGradientStops = EnergyGradient.Stops.Select(s => new GradientStop(s.Position, s.Color)).ToList();
            Gradient.Decimal.CurrentValue = 0;
            // Sets no decimals and a maximum of MaxSunHours before reclassifying, so the class
            // breaks are computed over 0 to 11 by default.
            Gradient.MaxValue.CurrentValue = MaxSunHours.CurrentValue;
            Gradient.ReclassifyGradient(AnalysisHours + 1, _baseGradientStops);
            _stopwatch = new Stopwatch();
            // Set before UpdateShadowHourConstraints runs, as SyncWithRhinoSun also does.
            _snapHoursOnDateChange = true;
            UpdateShadowHourConstraints();
        }

        public override bool Enabled => Toggle.Active;
        /// <summary>
        /// Assigned only in the constructor.
        /// </summary>
        public DateTime InitialDate { get; private set; }

        private bool IsSingleShadowHourMode => ShadowMode.Active && !MultipleColorsMode.Active;
        private bool IsPlantingModeActive => PlantingMode.Active && !ShadowMode.Active;

        internal bool IsSunPathDisplayActive => Toggle.Active && ShowSunPath.Active && IsSingleShadowHourMode;

        /// <summary>
        /// Falls back to 0 degrees when GlobalSettings or its ProjectNorth is null.
        /// </summary>
        private double ProjectNorthDegrees => syrarix.Data.SyrarixData.GlobalSettings?.ProjectNorth?.CurrentValue ?? 0;

        /// <summary>
        /// Picks the hour that Rhino sun sync drives: ShadowHour in single shadow hour mode,
        /// otherwise StartHour.
        /// </summary>
        private int GetRhinoSunSyncHour()
            => IsSingleShadowHourMode ? (int)ShadowHour.CurrentValue : (int)StartHour.CurrentValue;

        public void SyncWithRhinoSun()
        {
            // Raised for the duration of the binding writes below; the finally block clears it
            // even if one of them throws.
            _rhinoSunSync = true;
            try
            {
                var now = syrarix.Data.SyrarixData.GlobalSettings.LocTime.Date;
                // Measured before StartHour is overwritten, so the window keeps its length; see
                // the EndHour assignment below.
                var previousDurationHours = ((int)EndHour.CurrentValue - (int)StartHour.CurrentValue + 24) % 24;

                StartDay.CurrentValue = now.Day;
                StartMonth.CurrentValue = now.Month;
                if (IsSingleShadowHourMode)
                    ShadowHour.CurrentValue = now.Hour;
                else
                {
                    StartHour.CurrentValue = now.Hour;
                    // With a previous length of 12 hours and a Rhino hour of 18, EndHour becomes
                    // (18 + 12) % 24 = 6.
                    EndHour.CurrentValue = (now.Hour + previousDurationHours) % 24;
                }
                _snapHoursOnDateChange = true;
                UpdateShadowHourConstraints();
                GenerateSunVectors();
            }
            finally
            {
                _rhinoSunSync = false;
            }

            // The active season is applied to trees even when the analysis is off; this manager is
            // only passed in when Toggle is active. A null result falls back to empty event
            // arguments for TriggerAnalysis.
            var reeval = SeasonResolver.ApplyActiveSeasonToAllTrees(false, Toggle.Active ? this : null);
            if (!Toggle.Active)
                return;
            TriggerAnalysis(reeval ?? new ObjectManagementEventArgs());
        }

        public void SetDateRange(int startMonth, int startDay, int? endMonth = null, int? endDay = null)
        {
            // Passing either end value switches the start writes to the season bindings; otherwise
            // StartMonth and StartDay are edited.
            bool seasonDateChanged = endMonth != null || endDay != null;
            var dateMonthBinding = seasonDateChanged ? SeasonStartMonth : StartMonth;
            var dateDayBinding = seasonDateChanged ? SeasonStartDay : StartDay;

            // Snapshot of the current values, so a change can be detected after normalization.
            int previousStartMonth = (int)dateMonthBinding.CurrentValue;
            int previousStartDay = (int)dateDayBinding.CurrentValue;
            int previousEndMonth = (int)EndMonth.CurrentValue;
            int previousEndDay = (int)EndDay.CurrentValue;

            // Time analysis is suppressed while the bindings are edited one at a time, and the
            // finally block restores it even on failure.
            _suppressTimeAnalysis = true;
            try
            {
                // The month is written and normalized first, then the day, with
                // NormalizeDateBindings and SetMaxValueForEndMonths run after each step.
                dateMonthBinding.CurrentValue = startMonth;
                if (endMonth != null)
                    EndMonth.CurrentValue = endMonth.Value;
                NormalizeDateBindings(dateMonthBinding, dateDayBinding);
                SetMaxValueForEndMonths();

                dateDayBinding.CurrentValue = startDay;
                if (endDay != null)
                    EndDay.CurrentValue = endDay.Value;
                NormalizeDateBindings(dateMonthBinding, dateDayBinding);
                SetMaxValueForEndMonths();
            }
            finally
            {
                _suppressTimeAnalysis = false;
            }

            // Compared after normalization, so a request that normalizes back to the current date
            // does no work.
            bool startChanged = previousStartMonth != (int)dateMonthBinding.CurrentValue || previousStartDay != (int)dateDayBinding.CurrentValue;
            bool endChanged = previousEndMonth != (int)EndMonth.CurrentValue || previousEndDay != (int)EndDay.CurrentValue;
            if (!startChanged && !endChanged)
                return;

            // Passes whether the start moved, whether anything moved, and whether season dates
            // changed while seasonal analysis is active.
            ApplyTimeChange(startChanged, startChanged || endChanged, seasonDateChanged && IsSeasonalAnalysisModeActive());
        }

        /// <summary>
        /// Lists nine date and hour bindings: the day-mode start, end and shadow fields plus the
        /// season range fields.
        /// </summary>
        NumericalBinding[] timeBindings => [StartMonth, StartDay, StartHour, EndHour, ShadowHour, SeasonStartMonth, SeasonStartDay, EndMonth, EndDay];

        protected override void InitSpecificState()
        {
            GenerateSunVectors();
            RequestDisplayPrewarm();
        }

        /// <summary>
        /// Binding names carried by presets; Toggle, StatisticsExpanded and the runtime bindings
        /// are not included, while the non-persisted DualColorGradient and EnergyGradient are.
        /// </summary>
        protected override IEnumerable<string> GetPresetBindingNames(string scope)
        {
            return new[]
            {
                nameof(ShadowMode), nameof(StartMonth), nameof(StartDay),
                nameof(StartHour), nameof(ShadowHour), nameof(EndHour),
                nameof(Resolution), nameof(TemporalResolution),
                nameof(DoubleSidedAnalysis), nameof(ReceiverCoverDistance),
                nameof(Gradient), nameof(ShadowColor), nameof(SelectedShadowColor),
                nameof(NeutralColor), nameof(MultipleColorsMode), nameof(FocusShadowAddedOnly), nameof(MorningColor), nameof(AfternoonColor), nameof(DualColorGradient),
                nameof(ShowSunPath), nameof(SunPathColor), nameof(SunPathChartColor), nameof(SunPathRadius), nameof(SunPathArrowLength),
                nameof(EnergyMode), nameof(SkyCondition), nameof(EnergyGradient),
                nameof(PlantingMode), nameof(PlantingSunnyColor), nameof(PlantingPartialShadeColor), nameof(PlantingShadeColor), nameof(PlantingOpenShadeColor), nameof(PlantingMixedColor),
                nameof(SeasonMode), nameof(SeasonStartMonth), nameof(SeasonStartDay),
                nameof(EndMonth), nameof(EndDay),
                nameof(MaxSunHours), nameof(MaxDayEnergy), nameof(MaxSeasonalHours), nameof(MaxSeasonalEnergy)
            };
        }

        protected override void OnPresetApplied(string scope)
        {
            // A preset can replace the gradient stops, so the base copies are taken again before
            // the gradients and sun vectors are rebuilt; the base handler runs last.
            _baseGradientStops = Gradient.Stops.Select(s => new GradientStop(s.Position, s.Color)).ToList();
            _baseEnergyGradientStops = EnergyGradient.Stops.Select(s => new GradientStop(s.Position, s.Color)).ToList();
            GenerateSunVectors();
            RebuildDualColorGradient();
            _pendingSunVectorsUpdate = true;
            _pendingColorsUpdate = true;
            MarkReceiverEligibilityDirty(true);
            base.OnPresetApplied(scope);
        }
    }
}
