/*
 * A disposable SkiaSharp presenter contract: frames are drawn through a canvas callback, can be
 * captured as an SKBitmap, and failures are raised as an event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SkiaSharp;

namespace syrarix.UI.Gpu;

internal interface ISyrarixGpuPresenter : IDisposable
{
    SKColor ClearColor { get; set; }
    float DpiScale { get; }
    bool SupportsUngatedPresents { get; }
    event EventHandler PresentationFailed;

    /// <summary>
    /// Omitted arguments mean a new frame, null dirty rects and a zero timeout.
    /// </summary>
    GpuRenderFrameResult RenderFrame(
        Action<SKImageInfo, SKCanvas> renderCallback,
        bool renderNewFrame = true,
        IReadOnlyList<Int32Rect> dirtyRects = null,
        TimeSpan publishTimeout = default);

    bool TryCaptureFrame(out SKBitmap bitmap);
}
