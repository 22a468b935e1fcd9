/*
 * Declares the contract for a daylight analysis manager. It joins four base contracts and exposes
 * each setting as a BooleanBinding, NumericalBinding or GradientBinding property, so callers reach
 * values through the binding objects, not through setters. Apart from settings, it has three calls
 * that control an autonomy run. It also has the same select, add, remove and clear calls for
 * analysis objects and for context objects, each set with its own count binding.
 */
namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Interface for the Daylight analysis manager.
    /// </summary>
    public interface IDaylightManager : IAnalysisManager, IAnalysisPresetManager, IAnalysisModuleLifecycle, IAnalysisStatisticsProvider
    {
        BooleanBinding Toggle { get; }
        NumericalBinding Scope { get; }
        NumericalBinding InteriorSamples { get; }
        NumericalBinding InteriorMetric { get; }
        NumericalBinding Resolution { get; }
        BooleanBinding DoubleSidedAnalysis { get; }
        NumericalBinding MinNormalAngle { get; }
        NumericalBinding MaxNormalAngle { get; }
        NumericalBinding ReceiverCoverDistance { get; }
        NumericalBinding VscDirectionCount { get; }
        NumericalBinding Bounces { get; }
        NumericalBinding SdaTargetIlluminance { get; }
        NumericalBinding SdaTargetTime { get; }
        NumericalBinding SdaStartHour { get; }
        NumericalBinding SdaEndHour { get; }
        NumericalBinding TemporalResolution { get; }
        BooleanBinding SdaPassFailMode { get; }
        NumericalBinding AutonomyProgress { get; }
        NumericalBinding AutonomyDuration { get; }
        BooleanBinding IsAutonomyPlaying { get; }
        BooleanBinding IsAutonomyRunning { get; }

        void PauseAutonomyAnalysis();
        /// <summary>
        /// Resume returns a bool, unlike pause and restart, so only this call reports an outcome to
        /// the caller.
        /// </summary>
        bool ResumeAutonomyAnalysis();
        void RestartAutonomyAnalysis();

        GradientBinding Gradient { get; }
        GradientBinding SdaPassFailGradient { get; }
        /// <summary>
        /// Three analysis object counts are exposed, a total plus separate facade and interior
        /// counts, next to the single context count.
        /// </summary>
        NumericalBinding AnalysisObjectCount { get; }
        NumericalBinding FacadeAnalysisObjectCount { get; }
        NumericalBinding InteriorAnalysisObjectCount { get; }
        NumericalBinding ContextObjectCount { get; }
        void SelectAnalysisObjects();
        void AddAnalysisObjects();
        void RemoveAnalysisObjects();
        void ClearAnalysisObjects();
        void SelectContextObjects();
        void AddContextObjects();
        void RemoveContextObjects();
        void ClearContextObjects();
    }
}
