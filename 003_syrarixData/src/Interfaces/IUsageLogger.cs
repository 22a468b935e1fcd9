namespace syrarix.Data.Interfaces;

/// <summary>
/// Best-effort product telemetry. Implementations must never throw into callers.
/// </summary>
public interface IUsageLogger
{
    /// <summary>
    /// Per the contract above, implementations must swallow their own failures.
    /// </summary>
    void Log(string eventName);
    void LogThrottled(string eventName);
}

/// <summary>
/// No-op logger used when telemetry is absent; one shared instance suffices because it holds no
/// state.
/// </summary>
public sealed class NullUsageLogger : IUsageLogger
{
    public static IUsageLogger Instance { get; } = new NullUsageLogger();
    public void Log(string eventName) { }
    public void LogThrottled(string eventName) { }
}
