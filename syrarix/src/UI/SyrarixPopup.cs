using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using syrarix.UI.Core;
using syrarix.Utils;
using Rhino;
using Panel = syrarix.UI.Core.Panel;
using Point = System.Drawing.Point;

namespace syrarix.UI;

/// <summary>
/// Borderless window that hosts a Skia panel above Rhino: the HUD overlay docked over the
/// viewport, the desktop overlay, the windowing host and the modal dialogs. It places itself
/// against its dock target, lets clicks through where the content has no interactive surface,
/// and clips itself to the content's visual region. HUD overlays present through DirectComposition
/// while composition hosting works; otherwise they fall back to a layered transparent window.
/// </summary>
public class SyrarixPopup : Window, ICompositionPresentationHost
{
  [DllImport("user32.dll")] private static extern bool SetWindowPos(
    IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
  [DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);
  [DllImport("gdi32.dll")] private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
  [DllImport("gdi32.dll")] private static extern int CombineRgn(IntPtr dest, IntPtr src1, IntPtr src2, int mode);
  [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

  private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
  private const int WM_NCHITTEST = 0x0084, HTTRANSPARENT = -1, HTCAPTION = 2, RGN_OR = 2;

  private static int _compositionHostingFailed;

  public readonly SyrarixSkiaControl SkiaContent;
  private readonly bool _animate;
  private readonly bool _isHudOverlay;
  private bool _useRhinoOwnerZOrder;

  public PopupDockTarget DockTarget { get; set; } = PopupDockTarget.None;
  /// <summary>Fills the dock target instead of taking the content's size.</summary>
  public bool StretchToDockTarget { get; set; }
  /// <summary>The corner or edge of the dock target the popup sits against.</summary>
  public Anchor Position { get; set; } = Anchor.TopLeft;
  /// <summary>Distance from the anchor, in DIPs.</summary>
  public Point Offset { get; set; } = Point.Empty;
  public bool CloseOnDeactivate { get; set; } = true;
  /// <summary>Resizes the window to the content's desired size after each layout.</summary>
  public bool AutoResizeToContentOnLayout { get; set; } = true;
  /// <summary>True once the window has closed; a closed popup is not shown again.</summary>
  public bool IsClosed { get; private set; }
  /// <summary>Client points (DIPs) that hit the content; elsewhere clicks pass to the window below.</summary>
  public Func<PointF, bool>? HitTestFilter { get; set; }
  /// <summary>Client points (DIPs) that drag the window like a title bar.</summary>
  public Func<PointF, bool>? CaptionHitTest { get; set; }
  /// <summary>The parts of the window (DIPs) that are drawn; null shows the whole window.</summary>
  public Func<IReadOnlyList<RectangleF>?>? VisualRegionProvider { get; set; }

  public SyrarixPopup(Panel content, float width, float height, bool animate, bool isHudOverlay)
  {
    _animate = animate;
    _isHudOverlay = isHudOverlay;
    WindowStyle = WindowStyle.None;
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;
    ShowActivated = false;
    // A composition host presents through DirectComposition, which needs a window without the
    // layered redirection; every other popup is a layered transparent window.
    AllowsTransparency = !IsCompositionPresentationHost;
    Background = System.Windows.Media.Brushes.Transparent;
    if (width > 0) Width = width;
    if (height > 0) Height = height;

    SkiaContent = new SyrarixSkiaControl(content);
    Content = SkiaContent;
    SkiaContent.AutoLayoutCompleted += OnContentLayout;

    new WindowInteropHelper(this).EnsureHandle();
    HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
    Loaded += OnLoaded;
  }

  public IntPtr Handle => new WindowInteropHelper(this).Handle;

  /// <summary>The native owner window; owned popups stay above their owner without being topmost.</summary>
  public IntPtr OwnerHandle
  {
    get => new WindowInteropHelper(this).Owner;
    set => new WindowInteropHelper(this).Owner = value;
  }

  /// <summary>Owns the popup by Rhino's main window, so it stacks with Rhino rather than above every window.</summary>
  public bool UseRhinoOwnerZOrder
  {
    get => _useRhinoOwnerZOrder;
    set
    {
      _useRhinoOwnerZOrder = value;
      OwnerHandle = value ? RhinoApp.MainWindowHandle() : IntPtr.Zero;
    }
  }

  #region Composition hosting

  public bool IsCompositionPresentationHost => _isHudOverlay && CompositionHostingAvailable;

  /// <summary>The presenter failed in this host: overlays are rebuilt as layered windows.</summary>
  public void OnCompositionPresentationFailed()
  {
    Interlocked.Exchange(ref _compositionHostingFailed, 1);
    SyrarixPanel.RebuildOverlaySurfacesAfterPresentationFailure();
  }

  internal static bool CompositionHostingAvailable =>
    Volatile.Read(ref _compositionHostingFailed) == 0 && SyrarixSkiaControl.IsCompositionOverlayHostingAvailable;

  /// <summary>Allows composition hosting again (after the desktop composition changed).</summary>
  internal static void ReArmCompositionHosting()
  {
    Interlocked.Exchange(ref _compositionHostingFailed, 0);
    SyrarixSkiaControl.ResetCompositionPresentationForTests();
  }

  internal static void ResetCompositionHostingForTests() => ReArmCompositionHosting();

  internal static void MarkCompositionHostingFailedForTests() => Interlocked.Exchange(ref _compositionHostingFailed, 1);

  internal static string DescribeCompositionHostingPolicy() =>
    $"compositionHosting={(CompositionHostingAvailable ? "available" : "disabled")}, {SyrarixSkiaControl.DescribePresenterPolicy()}";

  #endregion

  #region Placement

  /// <summary>Sets the content's desired size as the window size (unless the popup fills its dock target).</summary>
  public void UpdateContentSize()
  {
    if (IsClosed || StretchToDockTarget || SkiaContent.Panel is not { } panel)
      return;
    panel.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
    if (panel.DesiredSize.Width > 0) Width = panel.DesiredSize.Width;
    if (panel.DesiredSize.Height > 0) Height = panel.DesiredSize.Height;
  }

  /// <summary>The dock target's bounds on screen in physical pixels; empty when there is none.</summary>
  public Rectangle GetDockBoundsOnScreen()
  {
    switch (DockTarget)
    {
      case PopupDockTarget.Viewport:
        var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null)
          return Rectangle.Empty;
        return OverlayScreenBounds.ResolveViewportDockBounds(
          Win32Helpers.GetWindowLocation(view.Handle), view.ScreenRectangle,
          Win32Helpers.GetMonitorWorkingAreas(), Win32Helpers.GetVirtualScreenBounds());
      case PopupDockTarget.MainWindowClient:
        return Win32Helpers.GetWindowLocation(RhinoApp.MainWindowHandle());
      default:
        return Rectangle.Empty;
    }
  }

  /// <summary>Moves the popup to its anchor on the dock target (or over all of it when stretched).</summary>
  public void UpdateLocationFromDockTarget()
  {
    if (IsClosed)
      return;
    Rectangle dock = GetDockBoundsOnScreen();
    if (dock.IsEmpty)
      return;
    double scale = Win32Helpers.GetWindowDipScale(Handle);
    if (!double.IsFinite(scale) || scale <= 0d)
      scale = 1d;
    if (StretchToDockTarget)
    {
      PinToPhysicalBounds(dock, scale);
      return;
    }

    int width = (int)Math.Round(Width * scale), height = (int)Math.Round(Height * scale);
    int dx = (int)Math.Round(Offset.X * scale), dy = (int)Math.Round(Offset.Y * scale);
    int x = Position switch
    {
      Anchor.TopLeft or Anchor.BottomLeft or Anchor.Left => dock.Left + dx,
      Anchor.TopRight or Anchor.BottomRight or Anchor.Right => dock.Right - width - dx,
      _ => dock.Left + (dock.Width - width) / 2 + dx,
    };
    int y = Position switch
    {
      Anchor.TopLeft or Anchor.TopCenter or Anchor.TopRight => dock.Top + dy,
      Anchor.BottomLeft or Anchor.BottomCenter or Anchor.BottomRight => dock.Bottom - height - dy,
      _ => dock.Top + (dock.Height - height) / 2 + dy,
    };
    PinToPhysicalBounds(new Rectangle(x, y, width, height), scale);
  }

  /// <summary>Places the window at exact physical pixels; the WPF bounds follow in DIPs.</summary>
  protected void PinToPhysicalBounds(Rectangle physical, double scale)
  {
    Left = physical.X / scale;
    Top = physical.Y / scale;
    Width = physical.Width / scale;
    Height = physical.Height / scale;
    if (Handle != IntPtr.Zero)
      Win32Helpers.SetWindowBoundsNoActivate(Handle, physical.X, physical.Y, physical.Width, physical.Height);
  }

  /// <summary>Raises the popup to the top of its z-order band without taking focus.</summary>
  public void BringToFrontNoActivate()
  {
    if (!IsClosed && Handle != IntPtr.Zero)
      SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
  }

  #endregion

  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    if (AutoResizeToContentOnLayout)
      UpdateContentSize();
    UpdateLocationFromDockTarget();
    ApplyVisualRegion();
    if (_animate)
      BeginAnimation(OpacityProperty, new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(150)));
  }

  private void OnContentLayout(object? sender, EventArgs e)
  {
    if (AutoResizeToContentOnLayout)
    {
      UpdateContentSize();
      UpdateLocationFromDockTarget();
    }
    ApplyVisualRegion();
  }

  /// <summary>Clips the native window to the provider's rectangles, so the rest of it neither draws nor takes clicks.</summary>
  private void ApplyVisualRegion()
  {
    if (IsClosed || Handle == IntPtr.Zero)
      return;
    var regions = VisualRegionProvider?.Invoke();
    if (regions == null)
    {
      SetWindowRgn(Handle, IntPtr.Zero, true);
      return;
    }
    double scale = Win32Helpers.GetWindowDipScale(Handle);
    if (!double.IsFinite(scale) || scale <= 0d)
      scale = 1d;
    IntPtr combined = CreateRectRgn(0, 0, 0, 0);
    foreach (var r in regions)
    {
      IntPtr part = CreateRectRgn((int)Math.Floor(r.Left * scale), (int)Math.Floor(r.Top * scale),
        (int)Math.Ceiling(r.Right * scale), (int)Math.Ceiling(r.Bottom * scale));
      CombineRgn(combined, combined, part, RGN_OR);
      DeleteObject(part);
    }
    // The window owns the region from here on.
    SetWindowRgn(Handle, combined, true);
  }

  private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
  {
    if (msg != WM_NCHITTEST || (HitTestFilter == null && CaptionHitTest == null))
      return IntPtr.Zero;
    long packed = lParam.ToInt64();
    var client = PointFromScreen(new System.Windows.Point((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF)));
    var point = new PointF((float)client.X, (float)client.Y);
    if (CaptionHitTest?.Invoke(point) == true)
    {
      handled = true;
      return (IntPtr)HTCAPTION;
    }
    if (HitTestFilter != null && !HitTestFilter(point))
    {
      handled = true;
      return (IntPtr)HTTRANSPARENT;
    }
    return IntPtr.Zero;
  }

  protected override void OnDeactivated(EventArgs e)
  {
    base.OnDeactivated(e);
    if (CloseOnDeactivate && !IsClosed)
      Close();
  }

  protected override void OnClosed(EventArgs e)
  {
    IsClosed = true;
    SkiaContent.AutoLayoutCompleted -= OnContentLayout;
    var panel = SkiaContent.Panel;
    // Hover, focus and capture held by this panel's tree must not point at a closed window.
    Control.ClearMouseOverIfRoot(panel);
    Control.ClearFocusIfRoot(panel);
    Control.ClearMouseCaptureIfRoot(panel);
    SkiaContent.TeardownNow();
    base.OnClosed(e);
  }
}
