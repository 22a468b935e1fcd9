namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Contract for analysis managers supporting timeline interactions and live playback.
    /// </summary>
    public interface IPlaybackCapable
    {
        /// <summary>
        /// TimelinePosition moves within SimulationDuration; IsLive sets a live run apart from
        /// playback.
        /// </summary>
        NumericalBinding TimelinePosition { get; }
        BooleanBinding IsSimulationRunning { get; }
        BooleanBinding IsLive { get; }
        NumericalBinding SimulationDuration { get; }
    }
}
