/*
 * Writes wind-sync diagnostic lines only while Enabled is set, with optional rate limiting per
 * key. Every line passes through LogAlways, which stamps a process-wide sequence number,
 * wall-clock time and managed thread id. The throttle keeps the last write time per key in a
 * concurrent dictionary that Toggle and ResetThrottle clear. The formatting helpers render boxes,
 * meshes, ids and viewports in invariant culture with at most three decimals and explicit NaN/Inf
 * text.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace syrarix;

/// <summary>
/// Lightweight in-process trace for wind viewport sync.
/// Emits to the Rhino command line.
/// </summary>
internal static class WindDiagnostics
{
    /// <summary>
    /// Default minimum gap, in milliseconds, between two lines logged under the same key.
    /// </summary>
    private const int DefaultThrottleMs = 2500;

    /// <summary>
    /// Incremented with Interlocked so lines from different threads receive distinct, ordered
    /// numbers.
    /// </summary>
    private static long _sequence;

    /// <summary>
    /// Maps a throttle key to the Stopwatch timestamp of its last line; 0 means not logged yet.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _lastLogTicks = new();

    internal static bool Enabled { get; set; }

    /// <summary>
    /// The state line is written through LogAlways, so it still appears when diagnostics are being
    /// switched off.
    /// </summary>
    internal static bool Toggle()
    {
        Enabled = !Enabled;
        ResetThrottle();
        LogAlways("Diagnostics", $"enabled={Enabled}");
        return Enabled;
    }

    internal static void ResetThrottle() => _lastLogTicks.Clear();

    internal static void Log(string source, string message)
    {
        if (!Enabled)
            return;

        LogAlways(source, message);
    }

    internal static void LogException(string source, Exception ex)
    {
        if (!Enabled || ex == null)
            return;

        LogAlways(source, ex.GetType().Name + ": " + ex.Message);
    }

    /// <summary>
    /// Throttling is per key, not per source. A throttleMs of zero or less is clamped to 1 ms.
    /// Example: with a Stopwatch frequency of 10,000,000 and 2500 ms, the gap is 25,000,000 ticks.
    /// </summary>
    internal static void LogThrottled(string key, string source, string message, int throttleMs = DefaultThrottleMs)
    {
        if (!Enabled)
            return;

        long now = Stopwatch.GetTimestamp();
        long throttleTicks = Stopwatch.Frequency * Math.Max(1, throttleMs) / 1000;
        // Seeding the key with 0 makes its first call always log.
        long last = _lastLogTicks.GetOrAdd(key, 0L);
        if (last != 0L && now - last < throttleTicks)
            return;

        _lastLogTicks[key] = now;
        LogAlways(source, message);
    }

    internal static void LogViewportThrottled(string source, RhinoViewport viewport, string message = null, int throttleMs = DefaultThrottleMs)
    {
        if (!Enabled || viewport == null)
            return;

        // The key joins source and viewport id, so each viewport is throttled separately under the
        // same source.
        LogThrottled(source + ":" + viewport.Id, source, FormatViewport(viewport) + FormatSuffix(message), throttleMs);
    }

    internal static void LogDocumentViews(RhinoDoc doc, string source)
    {
        if (!Enabled || doc == null)
            return;

        RhinoView[] views = doc.Views.GetViewList(ViewTypeFilter.Model);
        if (views == null || views.Length == 0)
        {
            Log(source, "views=0");
            return;
        }

        Log(source, $"views={views.Length}");
        foreach (RhinoView view in views)
            Log(source, FormatViewport(view?.ActiveViewport));
    }

    internal static string FormatBoundingBox(BoundingBox box)
    {
        if (!box.IsValid)
            return "<invalid>";

        Vector3d size = box.Max - box.Min;
        return $"min=({F(box.Min.X)},{F(box.Min.Y)},{F(box.Min.Z)}) " +
               $"max=({F(box.Max.X)},{F(box.Max.Y)},{F(box.Max.Z)}) " +
               $"size=({F(size.X)},{F(size.Y)},{F(size.Z)})";
    }

    internal static string FormatMesh(Mesh mesh)
    {
        if (mesh == null)
            return "<null>";

        return $"v={mesh.Vertices.Count}; f={mesh.Faces.Count}; bbox={FormatBoundingBox(mesh.GetBoundingBox(false))}";
    }

    /// <summary>
    /// Shows only the first 8 hex digits of the compact form; the empty Guid prints as a
    /// placeholder.
    /// </summary>
    internal static string FormatGuid(Guid id) => id == Guid.Empty ? "<empty>" : id.ToString("N")[..8];

    internal static string FormatDouble(double value) => F(value);

    private static void LogAlways(string source, string message)
    {
        long seq = Interlocked.Increment(ref _sequence);
        // Line shape: sequence number padded to five digits, local time to milliseconds, managed
        // thread id and source in brackets, then the message.
        string line = $"[WindDiag {seq:00000} {DateTime.Now:HH:mm:ss.fff} T{Environment.CurrentManagedThreadId} {source}] {message}";
        try
        {
            RhinoApp.WriteLine(line);
        }
        catch
        {
            // Non-Rhino contexts discard diagnostic output.
        }
    }

    private static string FormatViewport(RhinoViewport viewport)
    {
        if (viewport == null)
            return "viewport=<null>";

        string mode = viewport.DisplayMode?.EnglishName ?? "<mode-null>";
        Size size = viewport.Size;
        return $"viewport={viewport.Name ?? "<unnamed>"} id={FormatGuid(viewport.Id)} size={size.Width}x{size.Height} " +
               $"parallel={viewport.IsParallelProjection} mode={mode} " +
               $"camDir=({F(viewport.CameraDirection.X)},{F(viewport.CameraDirection.Y)},{F(viewport.CameraDirection.Z)}) " +
               $"camLoc=({F(viewport.CameraLocation.X)},{F(viewport.CameraLocation.Y)},{F(viewport.CameraLocation.Z)}) " +
               $"target=({F(viewport.CameraTarget.X)},{F(viewport.CameraTarget.Y)},{F(viewport.CameraTarget.Z)})";
    }

    private static string FormatSuffix(string message) =>
        string.IsNullOrWhiteSpace(message) ? string.Empty : "; " + message;

    /// <summary>
    /// "0.###" drops trailing zeros: 1.5 stays "1.5", 2.0 becomes "2", and 0.12345 becomes "0.123".
    /// </summary>
    private static string F(double value) =>
        double.IsNaN(value) ? "NaN" :
        double.IsPositiveInfinity(value) ? "Inf" :
        double.IsNegativeInfinity(value) ? "-Inf" :
        value.ToString("0.###", CultureInfo.InvariantCulture);
}
