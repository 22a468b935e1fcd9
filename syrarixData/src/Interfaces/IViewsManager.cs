/*
 * Declares the views analysis manager contract over four base contracts. Distance, view score,
 * angles, tilt, opacity and curve position are bindings, next to a solid color and two gradients.
 * Four object sets, source, analysis, context and focus, each get a count binding and the same
 * select, add, remove and clear calls.
 */
namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Interface for the Views analysis manager.
    /// </summary>
    public interface IViewsManager : IAnalysisManager, IAnalysisPresetManager, IAnalysisModuleLifecycle, IAnalysisStatisticsProvider
    {
        BooleanBinding Toggle { get; }

        BooleanBinding MultipleMode { get; }
        NumericalBinding Resolution { get; }
        NumericalBinding Distance { get; }
        NumericalBinding MaxViewDistance { get; }
        NumericalBinding MaxViewScore { get; }
        BooleanBinding DoubleSidedAnalysis { get; }

        BooleanBinding LineOfSightMode { get; }
        GradientBinding LineOfSightGradient { get; }
        NumericalBinding AngleStart { get; }
        NumericalBinding AngleEnd { get; }
        NumericalBinding Tilt { get; }
        NumericalBinding Opacity { get; }
        NumericalBinding CurvePosition { get; }
        /// <summary>
        /// HasCurveSources is a read-only flag binding kept next to CurvePosition.
        /// </summary>
        BooleanBinding HasCurveSources { get; }

        /// <summary>
        /// A solid color and a gradient are both exposed; this contract does not fix which one is
        /// shown.
        /// </summary>
        ColorBinding SolidColor { get; }
        GradientBinding Gradient { get; }

        NumericalBinding AnalysisObjectCount { get; }
        NumericalBinding ContextObjectCount { get; }
        NumericalBinding FocusObjectCount { get; }
        NumericalBinding SourceObjectCount { get; }
        void SelectSourceObjects();
        void AddSourceObjects();
        void RemoveSourceObjects();
        void ClearSourceObjects();
        void SelectAnalysisObjects();
        void AddAnalysisObjects();
        void RemoveAnalysisObjects();
        void ClearAnalysisObjects();
        void SelectContextObjects();
        void AddContextObjects();
        void RemoveContextObjects();
        void ClearContextObjects();
        void SelectFocusObjects();
        void AddFocusObjects();
        void RemoveFocusObjects();
        void ClearFocusObjects();
    }
}
