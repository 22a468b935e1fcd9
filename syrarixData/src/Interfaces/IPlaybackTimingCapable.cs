namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Optional playback contract for analyses with a bounded temporal range.
    /// </summary>
    public interface IPlaybackTimingCapable
    {
        /// <summary>
        /// PlaybackTimeUnitScale converts timeline units into the analysis's own time units.
        /// </summary>
        NumericalBinding PlaybackDuration { get; }
        double PlaybackTimeUnitScale { get; }
    }
}
