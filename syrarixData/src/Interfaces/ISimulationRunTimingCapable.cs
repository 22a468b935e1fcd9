namespace syrarix.Data.Interfaces
{
    public enum SimulationElapsedTimeFormat
    {
        /// <summary>
        /// Chooses how RunElapsedTime is formatted; the names list the fields shown.
        /// </summary>
        MinutesSeconds,
        HoursMinutes,
        HoursMinutesSeconds
    }

    /// <summary>
    /// Optional timing display for analyses that know the initial run estimate.
    /// </summary>
    public interface ISimulationRunTimingCapable
    {
        /// <summary>
        /// Elapsed run time shown next to the initial estimate.
        /// </summary>
        NumericalBinding RunElapsedTime { get; }
        SimulationElapsedTimeFormat ElapsedTimeFormat { get; }
    }
}
