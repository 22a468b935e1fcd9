namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Contract for analyses whose recorder can archive the active solve as a
    /// new playable instance after the live run has completed.
    /// </summary>
    public interface ISimulationRecordingControllable
    {
        /// <summary>
        /// Called after a live run has completed, to archive the active solve as a new playable
        /// instance.
        /// </summary>
        void StartRecording();
    }
}
