/*
 * Declares the sunlight analysis manager contract over five base contracts. Settings come as
 * bindings grouped by mode (shadow, energy, planting and season), each mode with its own colors or
 * gradient. Further bindings cover the sun path display, the date and hour range, and maximum
 * values for sun hours and energy. Three object sets, analysis, context and selected, each have a
 * count binding and four edit calls. The date range, resolution edits and seasonal runs are driven
 * through explicit calls, not through bindings.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Interface for the Sunlight analysis manager.
    /// </summary>
    public interface ISunlightManager : IAnalysisManager, IAnalysisPresetManager, IAnalysisModuleLifecycle, IPlaybackCapable, IAnalysisStatisticsProvider
    {
        BooleanBinding Toggle { get; }

        BooleanBinding ShadowMode { get; }
        NumericalBinding StartMonth { get; }
        NumericalBinding StartDay { get; }
        NumericalBinding StartHour { get; }
        NumericalBinding ShadowHour { get; }
        NumericalBinding EndHour { get; }

        NumericalBinding Resolution { get; }
        NumericalBinding TemporalResolution { get; }
        BooleanBinding DoubleSidedAnalysis { get; }
        NumericalBinding ReceiverCoverDistance { get; }

        GradientBinding Gradient { get; }
        ColorBinding ShadowColor { get; }
        ColorBinding SelectedShadowColor { get; }
        ColorBinding NeutralColor { get; }

        BooleanBinding MultipleColorsMode { get; }
        BooleanBinding FocusShadowAddedOnly { get; }

        ColorBinding MorningColor { get; }
        ColorBinding AfternoonColor { get; }
        GradientBinding DualColorGradient { get; }

        BooleanBinding ShowSunPath { get; }
        ColorBinding SunPathColor { get; }
        ColorBinding SunPathChartColor { get; }
        NumericalBinding SunPathRadius { get; }
        NumericalBinding SunPathArrowLength { get; }

        BooleanBinding EnergyMode { get; }
        NumericalBinding SkyCondition { get; }
        GradientBinding EnergyGradient { get; }

        BooleanBinding PlantingMode { get; }
        ColorBinding PlantingSunnyColor { get; }
        ColorBinding PlantingPartialShadeColor { get; }
        ColorBinding PlantingShadeColor { get; }
        ColorBinding PlantingOpenShadeColor { get; }
        ColorBinding PlantingMixedColor { get; }

        BooleanBinding SeasonMode { get; }
        NumericalBinding SeasonStartMonth { get; }
        NumericalBinding SeasonStartDay { get; }
        NumericalBinding EndMonth { get; }
        NumericalBinding EndDay { get; }

        NumericalBinding MaxSunHours { get; }
        NumericalBinding MaxDayEnergy { get; }
        NumericalBinding MaxSeasonalHours { get; }
        NumericalBinding MaxSeasonalEnergy { get; }

        NumericalBinding AnalysisObjectCount { get; }
        NumericalBinding ContextObjectCount { get; }
        void SelectAnalysisObjects();
        void AddAnalysisObjects();
        void RemoveAnalysisObjects();
        void ClearAnalysisObjects();
        void SelectContextObjects();
        void AddContextObjects();
        void RemoveContextObjects();
        void ClearContextObjects();

        /// <summary>
        /// The selected set uses Set where the analysis and context sets use Select.
        /// </summary>
        NumericalBinding SelectedObjectCount { get; }
        void SetSelectedObjects();
        void AddSelectedObjects();
        void RemoveSelectedObjects();
        void ClearSelectedObjects();

        /// <summary>
        /// End month and day are optional, so a caller may pass only a start date; the contract
        /// does not fix what a null end means.
        /// </summary>
        void SetDateRange(
            int startMonth,
            int startDay,
            int? endMonth = null,
            int? endDay = null);

        /// <summary>
        /// Begin and End come as a pair, so callers should match each begin with an end.
        /// </summary>
        void BeginResolutionEdit();
        void EndResolutionEdit();
        void PauseSeasonalAnalysis();
        /// <summary>
        /// Resume returns a bool while pause and cancel return nothing, so only resume reports an
        /// outcome.
        /// </summary>
        bool ResumeSeasonalAnalysis();
        void CancelSeasonalAnalysis();

        /// <summary>
        /// The property returns a mutable HashSet of Guids, so callers can add or remove ids on the
        /// set they get.
        /// </summary>
        System.Collections.Generic.HashSet<Guid> CreaseEdgeExcludedIds { get; }
    }
}
