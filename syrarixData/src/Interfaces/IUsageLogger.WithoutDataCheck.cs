namespace syrarix.Data.Interfaces
{
    /// <summary>
    /// Fire-and-forget usage logging surface. Event names are PascalCase identifiers.
    /// </summary>
    public interface IUsageLogger
    {
        /// <summary>
        /// Event names must be PascalCase identifiers.
        /// </summary>
        void Log(string eventName);

        /// <summary>Rate-limited log for one-shot events where repeated
        /// firings would add no information.</summary>
        void LogThrottled(string eventName);
    }
}
