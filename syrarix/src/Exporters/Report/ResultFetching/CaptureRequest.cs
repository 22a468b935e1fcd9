using System;
using Rhino.Display;

namespace syrarix.Exporters.Report.ResultFetching;

/// <summary>
/// Immutable input to a per-page result fetcher. Carries the viewport to capture and the
/// per-page time inputs.
/// </summary>
/// <param name="View">Viewport to capture.</param>
/// <param name="Date">Per-page timestamp.</param>
/// <param name="Duration">Per-page duration in hours.</param>
/// <param name="EventName">Optional event name carried into the page result.</param>
/// <param name="ApplyWatermark">Whether the captured image is watermarked.</param>
internal readonly record struct CaptureRequest(
    RhinoView View,
    DateTime Date,
    int Duration,
    string? EventName = null,
    bool ApplyWatermark = true);
