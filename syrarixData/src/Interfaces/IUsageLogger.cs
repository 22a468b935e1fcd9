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

    /// <summary>
    /// Records that a screen checked whether a data set was loaded; the values tell how it went
    /// (cache hit or miss, counts, durations). Counted as a use of the data key.
    /// </summary>
    void LogDataCheck(string dataKey, params UsageTelemetryValue[] values) => Log(dataKey);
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

/// <summary>One named value reported with a data check.</summary>
public readonly record struct UsageTelemetryValue(string Name, object Value);

/// <summary>The data sets whose loading the screens report.</summary>
public static class UsageDataKeys
{
    public const string WeatherData = "DataCheck_WeatherData";
    public const string HourlyWeatherData = "DataCheck_HourlyWeatherData";
    public const string ProjectionPerformanceData = "DataCheck_ProjectionPerformanceData";
    public const string ClimateAnalogs = "DataCheck_ClimateAnalogs";
    public const string MicroclimateDetailsData = "DataCheck_MicroclimateDetailsData";
}
