/*
 * Capture and DrawForeground share the pending flag, the target viewport id, the frame and the
 * error. Capture arms them, asks for a redraw and pumps messages. The first frame drawn for that
 * viewport clears the flag and fills in either the frame or the error. Dispose only turns the
 * conduit off.
 */
using System.Diagnostics;
using OpenGL;
using Rhino;
using Rhino.Display;
using SkiaSharp;

namespace syrarix
{
    /// <summary>
    /// Reads a view's finished frame back from its framebuffer for the animation export: Capture
    /// redraws the view and returns what DrawForeground read at the end of that frame, scaled down
    /// to the requested long edge.
    /// </summary>
    internal sealed class ViewportFramebufferCaptureConduit : DisplayConduit, IDisposable
    {
        private readonly Action<string> _log;
        private Guid _viewportId;
        private int _maxLongEdge;
        private bool _pending;
        private SKBitmap _frame;
        private string _error;

        public ViewportFramebufferCaptureConduit(Action<string> log)
        {
            _log = log;
        }

        /// <summary>Null, with the reason in error, when no frame was read within the timeout.</summary>
        public SKBitmap Capture(RhinoView view, int maxLongEdge, int timeoutMs, out string error)
        {
            // Reset before the redraw so a frame or error from an earlier capture cannot be
            // returned.
            _frame = null;
            _error = null;
            _viewportId = view.ActiveViewportID;
            _maxLongEdge = maxLongEdge;
            _pending = true;

            var clock = Stopwatch.StartNew();
            view.Redraw();
            // RhinoApp.Wait processes pending messages, so the redraw, and with it DrawForeground,
            // can run while this loop waits.
            while (_pending && clock.ElapsedMilliseconds < timeoutMs)
                RhinoApp.Wait();

            if (_pending)
                _error = $"No frame of the view was drawn within {timeoutMs} ms.";
            // Cleared on timeout too, so a late frame does not overwrite the result after Capture
            // has returned.
            _pending = false;
            error = _error;
            if (error != null)
                _log?.Invoke("Framebuffer capture failed: " + error);
            // The conduit does not dispose the bitmap it hands out; that is left to the caller.
            return _frame;
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!_pending || e.Viewport.Id != _viewportId)
                return;
            // Cleared before any check, so a failure below also ends Capture's wait with the error
            // set.
            _pending = false;

            if (!GLWrapper.Initialized)
                GLWrapper.Initialize();
            if (!GLWrapper.IsAvailable)
            {
                _error = "No OpenGL context to read the frame from.";
                return;
            }

            int width = e.Viewport.Size.Width, height = e.Viewport.Size.Height;
            if (width <= 0 || height <= 0)
            {
                _error = $"The viewport is {width}x{height} pixels.";
                return;
            }

            // GL rows run bottom-up; the bitmap's run top-down.
            var pixels = new byte[width * height * 4];
            unsafe
            {
                fixed (byte* p = pixels)
                    GLWrapper.glReadPixels(0, 0, width, height, GLWrapper.GL_BGRA, GLWrapper.GL_UNSIGNED_BYTE, (IntPtr)p);
            }
            var frame = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            IntPtr target = frame.GetPixels();
            // Bitmap row r takes GL row height - 1 - r. The target steps by RowBytes, which can
            // exceed width * 4, while the source rows are packed.
            for (int row = 0; row < height; row++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, (height - 1 - row) * width * 4, target + row * frame.RowBytes, width * 4);

            // The frame is never enlarged: a 1920 by 1080 frame with a long edge of 960 scales by
            // 0.5 to 960 by 540, and each side is kept at least one pixel.
            double scale = Math.Min(1.0, _maxLongEdge / (double)Math.Max(width, height));
            if (scale < 1.0)
            {
                var info = new SKImageInfo(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)),
                    SKColorType.Bgra8888, SKAlphaType.Unpremul);
                var scaled = frame.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
                frame.Dispose();
                frame = scaled;
            }
            _frame = frame;
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}
