/*
 * Declares the earthworks analysis manager contract over four base contracts. Resolution, maximum
 * depth, bin size and the gradient are exposed as bindings, next to select, add, remove and clear
 * calls for analysis and context objects. Two further calls select and clear a statistics area.
 */
namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Interface for the Earthworks analysis manager.
    /// </summary>
    public interface IEarthworksManager : IAnalysisManager, IAnalysisPresetManager, IAnalysisModuleLifecycle, IAnalysisStatisticsProvider
    {
        BooleanBinding Toggle { get; }
        NumericalBinding Resolution { get; }
        GradientBinding Gradient { get; }
        NumericalBinding MaxDepth { get; }
        NumericalBinding BinSize { get; }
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
        void SelectStatisticsArea();
        void ClearStatisticsSelection();
    }
}
