/*
 * Holds geocoding data and per-flow request context. LocationResult is a plain result record.
 * GeocodingRequestContext keeps an origin tag and a logging-suppression depth in AsyncLocal
 * storage. PushOrigin and SuppressUsageLogging each change that state and return a disposable
 * scope that undoes the change, so both are meant for using blocks.
 */
using System;
using System.Linq;
using System.Threading;

namespace syrarix.Data.Interfaces;

public class LocationResult
{
    public string Label { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string CountryCode { get; set; }
    public string Title { get; set; }
}

/// <summary>
/// Async-local context used for geocoding usage attribution. Callers set an origin tag
/// before calling geocoding helpers; the default remains Unknown.
/// </summary>
public static class GeocodingRequestContext
{
    /// <summary>
    /// AsyncLocal values follow the async call chain, so concurrent flows each see their own origin
    /// and depth.
    /// </summary>
    private static readonly AsyncLocal<string> _origin = new();
    private static readonly AsyncLocal<int> _usageLoggingSuppressionDepth = new();

    /// <summary>
    /// A null, empty or whitespace value reads as "Unknown", so callers never see a blank origin.
    /// </summary>
    public static string Origin => string.IsNullOrWhiteSpace(_origin.Value) ? "Unknown" : _origin.Value;

    public static bool IsUsageLoggingSuppressed => _usageLoggingSuppressionDepth.Value > 0;

    /// <summary>
    /// The scope restores the previous value, not "Unknown". Nested pushes therefore unwind
    /// correctly when disposed in reverse order.
    /// </summary>
    public static IDisposable PushOrigin(string origin)
    {
        var previous = _origin.Value;
        _origin.Value = SanitizeOrigin(origin);
        return new Scope(previous);
    }

    public static IDisposable SuppressUsageLogging()
    {
        // Nested suppressions are counted, and logging stays suppressed until every scope is
        // disposed.
        _usageLoggingSuppressionDepth.Value++;
        return new UsageLoggingScope();
    }

    private static string SanitizeOrigin(string origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return "Unknown";
        }

        // Non-alphanumeric characters become underscores and edge underscores are then trimmed.
        // For example " site-plan/v2 " becomes "site_plan_v2", while "--" becomes "__", then "",
        // then "Unknown".
        var chars = origin.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
        var value = new string(chars).Trim('_');
        return string.IsNullOrWhiteSpace(value) ? "Unknown" : value;
    }

    private sealed class Scope : IDisposable
    {
        private readonly string _previous;
        private bool _disposed;

        public Scope(string previous) => _previous = previous;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _origin.Value = _previous;
            _disposed = true;
        }
    }

    private sealed class UsageLoggingScope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The clamp keeps the depth from going below zero if a scope is disposed on a flow
            // whose depth is already 0.
            _usageLoggingSuppressionDepth.Value = Math.Max(0, _usageLoggingSuppressionDepth.Value - 1);
            _disposed = true;
        }
    }
}
