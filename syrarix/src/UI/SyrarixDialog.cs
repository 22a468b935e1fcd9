/*
 * Shows a Skia-rendered panel in a fixed-size WPF window that is owned by Rhino's main window and
 * centred over it. The constructor registers the window in LiveGpuDialogs and subscribes to
 * StyleManager.ColorChanged. OnClosed undoes both and tears down the Skia control, so a dialog
 * stays referenced until it is closed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using syrarix.UI.Core;
using Rhino;
using Panel = syrarix.UI.Core.Panel;

namespace syrarix.UI;

public class SyrarixDialog : Window, ILiveGpuDialog
{
  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(
    IntPtr hwnd, int attr, ref int attrValue, int attrSize);
  private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
  private const int DWMWA_USE_IMMERSIVE_DARK_MODE_LEGACY = 19;

  public readonly SyrarixSkiaControl SkiaContent;

  public SyrarixDialog(Panel content, string title, int width, int height)
  {
    Title = title;
    Width = width;
    Height = height;
    WindowStartupLocation = WindowStartupLocation.Manual;
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;

    var helper = new WindowInteropHelper(this);
    // The handle must exist before CenterOverRhino and ApplyTitleBarTheme run, because both read
    // it through WindowInteropHelper.
    helper.EnsureHandle();
    helper.Owner = RhinoApp.MainWindowHandle();

    CenterOverRhino();

    SkiaContent = new SyrarixSkiaControl(content);
    Content = SkiaContent;
    SyrarixSkiaModalDialog.LiveGpuDialogs.Add(this);

    SyncBackground();
    ApplyTitleBarTheme();
    StyleManager.ColorChanged += OnSkiaColorChanged;
  }

  private void SyncBackground()
  {
    var bg = StyleManager.GetColor(ColorKey.DialogBg);
    // FromRgb drops the style colour's alpha, so the window background is opaque.
    Background = new SolidColorBrush(
      System.Windows.Media.Color.FromRgb(bg.Red, bg.Green, bg.Blue));
  }

  private void OnSkiaColorChanged(ColorKey key)
  {
    // Only the dialog background key affects the window chrome and host, so other keys are ignored
    // here.
    if (key != ColorKey.DialogBg)
      return;
    SyncBackground();
    ApplyTitleBarTheme();
    SkiaContent.SyncHostBackground();
    SkiaContent.Panel.MarkDirty();
  }

  /// <summary>
  /// Sync the native title bar's dark-mode flag with the theme. Uses the
  /// long-standing DWMWA_USE_IMMERSIVE_DARK_MODE, falling back to the
  /// pre-1903 index (19) on builds that reject the documented value.
  /// </summary>
  private void ApplyTitleBarTheme()
  {
    IntPtr hwnd = new WindowInteropHelper(this).Handle;
    if (hwnd == IntPtr.Zero) return;
    int dark = StyleManager.CurrentTheme.IsDarkMode ? 1 : 0;
    if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE,
          ref dark, sizeof(int)) != 0)
      DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_LEGACY,
        ref dark, sizeof(int));
  }

  private void CenterOverRhino()
  {
    var rhinoHandle = RhinoApp.MainWindowHandle();
    if (rhinoHandle == IntPtr.Zero) return;
    Rectangle rhino = syrarix.Utils.Win32Helpers.GetWindowLocation(rhinoHandle);
    if (rhino == Rectangle.Empty) return;

    // Rhino's rectangle is treated as device pixels and divided by the scale to get DIPs. At 1.5
    // scale, a Rhino window at x 100 that is 2000 pixels wide, with a 400-wide dialog, gives
    // 100/1.5 + (2000/1.5 - 400)/2, about 533.
    double dpi = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)
                    ?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
    Left = rhino.Left / dpi + (rhino.Width / dpi - Width) / 2;
    Top = rhino.Top / dpi + (rhino.Height / dpi - Height) / 2;
  }

  protected override void OnClosed(EventArgs e)
  {
    SyrarixSkiaModalDialog.LiveGpuDialogs.Remove(this);
    StyleManager.ColorChanged -= OnSkiaColorChanged;

    var panel = SkiaContent.Panel;
    // Clears any mouse-over, focus or capture rooted in this panel, so shared input state no
    // longer refers to the closed panel.
    Control.ClearMouseOverIfRoot(panel);
    Control.ClearFocusIfRoot(panel);
    Control.ClearMouseCaptureIfRoot(panel);

    SkiaContent.TeardownNow();
    base.OnClosed(e);
  }

  /// <summary>
  /// The explicit implementation forwards to Window.Close, which runs OnClosed.
  /// </summary>
  void ILiveGpuDialog.Close() => Close();

}
