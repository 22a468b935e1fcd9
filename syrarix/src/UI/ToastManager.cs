using Rhino;
using Rhino.UI;
using System;
using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>
/// Manages toast notifications shown on the HUD.
/// </summary>
public static class ToastManager
{
    private const int TOAST_WIDTH = 300;

    /// <summary>
    /// Shows a toast notification on the HUD.
    /// </summary>
    /// <param name="message">Text shown in the toast.</param>
    /// <param name="iconResource">Optional embedded icon resource.</param>
    /// <param name="durationMs">Visible duration in milliseconds.</param>
    public static void Show(string message, string iconResource = null, int durationMs = 4000)
    {
        // The toast and its timer are built on the UI thread, so Show may be called from any
        // thread.
        RhinoApp.InvokeOnUiThread(() =>
        {
            var icon = !string.IsNullOrEmpty(iconResource) ? Icon.FromEmbeddedResource(iconResource) : null;
            var toast = new ToastNotification(message, icon)
            {
                FixedWidth = TOAST_WIDTH
            };

            var toastId = Guid.NewGuid();
            // If the HUD refuses the toast, it is disposed here and no hide timer is set up.
            if (!SyrarixPanel.ShowHudToast(toastId, toast))
            {
                toast.Dispose();
                return;
            }

            // The DispatcherTimer ticks on the UI thread that created it. Stopping it on the first
            // tick hides the toast exactly once.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(durationMs)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                SyrarixPanel.HideHudToast(toastId, true);
            };
            timer.Start();
        });
    }
}
