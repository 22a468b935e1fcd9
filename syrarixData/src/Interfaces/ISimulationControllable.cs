namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Contract for analysis managers that support discrete simulation execution lifecycles.
    /// </summary>
    public interface ISimulationControllable
    {
        /// <summary>
        /// Start, pause, resume and cancel drive one run; IsPaused is meaningful only while
        /// IsSimulationRunning is true.
        /// </summary>
        void StartSimulation();
        /// <summary>
        /// Recording mode marks a run whose result is archived as a recording.
        /// </summary>
        BooleanBinding IsRecordingMode { get; }
        BooleanBinding IsSimulationRunning { get; }
        BooleanBinding IsPaused { get; }
        void PauseSimulation();
        void ResumeSimulation();
        void CancelSimulation();
        /// <summary>Raw metric on the current live step. See LiveMetricLabel / LiveMetricUnit for display formatting.</summary>
        NumericalBinding LiveMetric { get; }
        /// <summary>Formatted display value of LiveMetric.</summary>
        string LiveMetricLabel { get; }
        /// <summary>Unit of LiveMetric.</summary>
        Unit LiveMetricUnit { get; }
    }
}
