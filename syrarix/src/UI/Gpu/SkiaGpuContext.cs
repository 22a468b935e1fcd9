using System;
using System.Threading;
using SkiaSharp;

namespace syrarix.UI.Gpu;

/// <summary>
/// The one Skia GPU context of the process, created on the shared ANGLE GL context and
/// reference-counted like it: every Acquire is paired with one Release. While a presenter draws a
/// frame (between EnterRenderPass and ExitRenderPass) offscreen layers are GPU surfaces of this
/// context, so they can be drawn into the frame without a copy; outside a pass they are raster.
/// </summary>
internal static class SkiaGpuContext
{
    private static readonly object _lock = new();
    private static GRContext? _context;
    private static int _refCount;
    private static int _renderPassDepth;

    /// <summary>The shared context; the ANGLE context must be current on this thread.</summary>
    public static GRContext Acquire()
    {
        lock (_lock)
        {
            if (_context == null)
            {
                using var glInterface = GRGlInterface.CreateAngle()
                    ?? throw new InvalidOperationException("Failed to create the ANGLE GL interface");
                _context = GRContext.CreateGl(glInterface)
                    ?? throw new InvalidOperationException("Failed to create the Skia GPU context");
            }
            _refCount++;
            return _context;
        }
    }

    /// <summary>Releases one reference; the last one abandons and disposes the context.</summary>
    public static void Release()
    {
        lock (_lock)
        {
            if (_context == null || --_refCount > 0)
                return;
            _context.AbandonContext(true);
            _context.Dispose();
            _context = null;
            _refCount = 0;
        }
    }

    public static bool IsRenderPassActive => Volatile.Read(ref _renderPassDepth) > 0;

    public static void EnterRenderPass() => Interlocked.Increment(ref _renderPassDepth);

    public static void ExitRenderPass() => Interlocked.Decrement(ref _renderPassDepth);

    /// <summary>An offscreen surface that can be drawn into the current frame: GPU-backed inside a render pass, raster otherwise.</summary>
    public static SKSurface CreateCompatibleOffscreen(SKImageInfo info)
    {
        var context = _context;
        if (context != null && IsRenderPassActive)
        {
            var surface = SKSurface.Create(context, false, info);
            if (surface != null)
                return surface;
        }
        return SKSurface.Create(info);
    }
}
