/*
 * Handles the geometry of docked and floating panels. It pulls a nested area out of its dock host
 * and turns it into a free panel. It measures and arranges free panels and edge hosts as strips
 * along the viewport edges. It also maps rectangles between main-control, HUD-overlay, screen and
 * free-popup coordinates. Extraction sizes and places the panel, detaches it from its source and
 * then registers it as free. Arrangement branches on the panel's PreviewDrop: an edge strip, a
 * merge slice or the plain free rectangle. The mapping helpers return false instead of throwing.
 * All methods share static state: the _windowingHosts registry keyed by host id, the overlay and
 * popup instances, and _hudRightEdgeHorizontalShift, which pads right-edge strips.
 */
namespace syrarix.UI;

using Core;
using CORE = Core;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Linq;
using Utils;

public partial class SyrarixPanel : System.Windows.Controls.UserControl
{
  /// <summary>
  /// Converts a nested docked area into a free panel, and does nothing unless IsNestedArea is set.
  /// It settles layout, picks a size and origin, removes the panel from its source (main shell
  /// strip or a dock host), clears the dock state, registers the panel as free and forces a
  /// relayout.
  /// </summary>
  static void ExtractWindowingAreaFromHost(DockablePanel panel)
  {
    if (!panel.IsNestedArea)
      return;

    // Runs before any Bounds are read below, so the sizing works from the panel's settled layout.
    panel.CompleteLayoutTransition();

    // Both the source host and the main-shell check are captured before any ExtractArea call,
    // because IsPanelOnMainShell walks the shell's docked areas and would stop finding the panel
    // once it has been extracted.
    var sourceHost = FindWindowingHostForArea(panel);
    var shell = MainUI.WindowingShell;
    bool wasMainShell = IsPanelOnMainShell(panel);

    // In the dedicated free-popup model, browser size should track HUD behavior:
    // - keep controls/settings at their native floating size after extraction
    // - only clamp to the popup viewport
    // - keep Assets at its docked height, otherwise exit animation can size it to the insert-slice strip
    //   (e.g. 280×560) and the floater looks squished
    float freeWidth;
    float freeHeight;
    // Panels leaving the main shell ignore their docked size and always float at 280 wide and
    // AssetsDefaultDockHeight tall.
    if (wasMainShell)
    {
      freeWidth = 280f;
      freeHeight = AssetsDefaultDockHeight;
    }
    else
    {
      // Live Bounds win when they are larger than 1; a collapsed bounds value falls back to the
      // stored free size.
      float sourceFreeWidth = panel.Bounds.Width > 1f ? panel.Bounds.Width : panel.FreeWidth;
      float sourceFreeHeight = panel.Bounds.Height > 1f ? panel.Bounds.Height : panel.FreeHeight;
      // Missing sizes default to the minimums, and real sizes are clamped to 280–1600 wide. For
      // example, a stored width of 150 becomes 280, 2000 becomes 1600, and 0.5 with no FreeWidth
      // becomes 280.
      freeWidth = Math.Clamp(sourceFreeWidth > 1f ? sourceFreeWidth : 280f, 280f, 1600f);
      freeHeight = Math.Clamp(sourceFreeHeight > 1f ? sourceFreeHeight : AssetsDefaultDockHeight, AssetsDefaultDockHeight, 1200f);
    }
    panel.FreeWidth = freeWidth;
    panel.FreeHeight = freeHeight;
    var freeViewport = GetHudViewportSize();
    // Placement priority: a recorded HUD cursor handoff wins. Otherwise, a non-main panel with a
    // measured viewport is clamped inside it. For example, viewport width 1000 with freeWidth 280
    // pulls origin X 900 back to 720. The Max(0, …) pins the origin to 0 when the panel is wider
    // than the viewport.
    if (panel.LastMappedHudCursor is { } handoffCursor)
      panel.SnapFreeOriginToHudCursor(handoffCursor);
    else if (!wasMainShell && freeViewport.Width > 1f)
    {
      panel.FreeOrigin = new System.Drawing.PointF(
        Math.Clamp(panel.FreeOrigin.X, 0f, Math.Max(0f, freeViewport.Width - freeWidth)),
        Math.Clamp(panel.FreeOrigin.Y, 0f, Math.Max(0f, freeViewport.Height - freeHeight)));
      panel.Bounds = new System.Drawing.RectangleF(panel.FreeOrigin.X, panel.FreeOrigin.Y, freeWidth, freeHeight);
    }
    else panel.Bounds = new System.Drawing.RectangleF(panel.FreeOrigin.X, panel.FreeOrigin.Y, freeWidth, freeHeight);
    // A panel on the main shell is removed from the shell itself, and the shell's edge preview is
    // cleared. A panel in any other host goes through that host's own ExtractArea.
    if (wasMainShell && shell is not null)
    {
      // Main-window strip: pop-out opens local UI only — never a Rhino floater.
      shell.ExtractArea(panel);
      shell.ClearEdgePreview();
    }
    else if (sourceHost is not null)
    {
      // ExtractArea reports how many areas are left in the host. Zero means the host is now empty,
      // so it is unregistered, its overlay entry is dropped and it is disposed.
      int remaining = sourceHost.ExtractArea(panel);
      if (remaining == 0)
      {
        _windowingHosts.Remove(sourceHost.HostId);
        // ExtractArea still raises Closed after ForgetPanel; the tab was never MoveToHudOverlay'd, so
        // the host's ToHudOverlay callback can target the wrong HUD panel. Drop the host's overlay
        // registration (panel is already unregistered from the controller) before disposing.
        _hudOverlayPanel?.RemoveEntryWithoutDispose(sourceHost.HostId);
        // The IsDisposed guard skips Dispose when the host is already disposed.
        if (!sourceHost.IsDisposed) sourceHost.Dispose();
      }
    }
    else
    {
      // Some SyrarixPanel instances can report IsNestedArea=true even when they are no longer
      // regular docked areas. Avoid re-registering them as HUD overlays here, because that can
      // collide with host ids that are still live in MainWindowingShell's overlay registry.
      panel.IsNestedArea = false;
      panel.Dock = PlaceholderDock.None;
      return;
    }

    // Clears the nested and dock flags only after the panel has left its source, so they are never
    // cleared while the panel is still inside a host.
    panel.IsNestedArea = false;
    panel.Dock = PlaceholderDock.None;
    // Only panels popped out of the main shell get drop targets suppressed for the move in
    // progress.
    if (wasMainShell)
      panel.SuppressDropTargetsForCurrentMove();
    // Clear before RegisterFreeWindowingPanel: registration calls Reoccupy and can set Area preview.
    panel.ClearPreviewDrop();
    RegisterFreeWindowingPanel(panel, false);
    // Mouse capture moves to the free host before the layout notifications, so a drag in progress
    // continues on the new surface.
    TransferWindowingMouseCaptureToFreeHost(panel);
    OnWindowingPlacementChanged();
    shell?.NeedsLayout?.Invoke();
    shell?.MarkDirty();
    // Forces a layout pass at the main control's current actual size and then invalidates it, so
    // the main view redraws without the extracted area right away.
    _mainSkiaControl?.ForceLayout(new System.Drawing.SizeF((float)_mainSkiaControl.ActualWidth, (float)_mainSkiaControl.ActualHeight));
    _mainSkiaControl?.InvalidateVisual();
  }

  /// <summary>
  /// Uses reference identity over the shell's docked areas. Returns false when no shell exists.
  /// </summary>
  static bool IsPanelOnMainShell(DockablePanel panel)
  {
    var shell = MainUI.WindowingShell;
    if (shell is null)
      return false;

    foreach (var docked in shell.EnumerateDockedAreas())
    {
      if (ReferenceEquals(docked, panel))
        return true;
    }
    return false;
  }

  /// <summary>
  /// Returns the strip for an edge in main-control coordinates by offsetting the shell-local strip
  /// by the shell origin. For example, a shell at (10,20) with local strip (0,0,300,600) gives
  /// (10,20,300,600). Returns Empty when there is no shell or the shell is under 8 wide.
  /// </summary>
  static System.Drawing.RectangleF GetMainStripShellRect(PlaceholderDock edge, bool includePreview)
  {
    var shell = MainUI.WindowingShell;
    if (shell is null || shell.Bounds.Width < 8f)
      return System.Drawing.RectangleF.Empty;

    var r = shell.GetStripLocalRect(shell.Bounds.Size, edge, includePreview);
    // When a preview is wanted but the edge has no strip yet, this turns on the shell's edge
    // preview and queries again. Calling the method can therefore leave that preview showing.
    if (r.IsEmpty && includePreview)
    {
      shell.SetEdgePreview(true, edge);
      r = shell.GetStripLocalRect(shell.Bounds.Size, edge, true);
    }
    if (r.IsEmpty)
      return System.Drawing.RectangleF.Empty;

    return new System.Drawing.RectangleF(
      shell.Bounds.X + r.X,
      shell.Bounds.Y + r.Y,
      r.Width,
      r.Height);
  }

  /// <summary>Main-shell strip slice mapped to HUD overlay coordinates (not used for free panels).</summary>
  static System.Drawing.RectangleF ComputeMainEdgePreviewHudRect(PlaceholderDock edge)
  {
    // An empty strip or a failed main-to-HUD mapping both produce Empty, so callers only need to
    // check for Empty.
    var main = GetMainStripShellRect(edge, includePreview: true);
    if (main.IsEmpty)
      return System.Drawing.RectangleF.Empty;

    return TryMapMainRectToHud(main, out var hud) ? hud : System.Drawing.RectangleF.Empty;
  }

  /// <summary>Main-shell strip slice mapped to free-host coordinates (placeholder for extracted panels).</summary>
  static System.Drawing.RectangleF ComputeMainEdgePreviewFreeHostRect(PlaceholderDock edge)
  {
    var main = GetMainStripShellRect(edge, includePreview: true);
    if (main.IsEmpty)
      return System.Drawing.RectangleF.Empty;

    return TryMapMainRectToFreeHost(main, out var freeHost) ? freeHost : System.Drawing.RectangleF.Empty;
  }

  /// <summary>Preview for a free panel hovering an existing Area: keep the HUD size so the real
  /// insert cannot snap to the merge model's average layout when the host has a single Area.</summary>
  static System.Drawing.RectangleF ComputeMainMergePreviewFreeHostRect(DockablePanel panel, DockHostPanel host)
  {
    // Maps the merge slice and the full strip from main coordinates into free-host coordinates. If
    // the strip cannot be mapped, the slice is used in its place.
    if (!TryGetMainMergeSliceAndStripMain(host, out var sliceMain, out var stripMain))
      return System.Drawing.RectangleF.Empty;

    if (!TryMapMainRectToFreeHost(sliceMain, out var freeSlice))
      return System.Drawing.RectangleF.Empty;
    if (!TryMapMainRectToFreeHost(stripMain, out var freeStrip))
      freeStrip = freeSlice;

    // The panel's HUD free rectangle, mapped into the free host, supplies only the starting
    // location for the slide. If that mapping fails, the slice's own position is used.
    if (!TryMapHudRectToFreeHost(
          new System.Drawing.RectangleF(
            panel.FreeOrigin.X,
            panel.FreeOrigin.Y,
            panel.FreeWidth,
            panel.FreeHeight),
          out var hudMapped))
    {
      hudMapped = new System.Drawing.RectangleF(freeSlice.X, freeSlice.Y, panel.FreeWidth, panel.FreeHeight);
    }

    return PlaceMergePreviewAlongSlice(panel, freeSlice, freeStrip, hudMapped.Location);
  }

  /// <summary>
  /// Succeeds only when the host is the shell's registered dock host for its edge. The strip is
  /// measured without the preview.
  /// </summary>
  static bool TryGetMainMergeSliceAndStripMain(
    DockHostPanel host,
    out System.Drawing.RectangleF sliceMain,
    out System.Drawing.RectangleF stripMain)
  {
    sliceMain = default;
    stripMain = default;
    var shell = MainUI.WindowingShell;
    if (shell is null || shell.GetDockHost(host.Edge) != host)
      return false;

    var fullStrip = shell.GetStripLocalRect(shell.Bounds.Size, host.Edge, includePreview: false);
    if (fullStrip.IsEmpty)
      return false;

    stripMain = new System.Drawing.RectangleF(
      shell.Bounds.X + fullStrip.X,
      shell.Bounds.Y + fullStrip.Y,
      fullStrip.Width,
      fullStrip.Height);

    // The slice is anchored at the strip's top-left corner. Any insert dimension of 1 or less
    // falls back to the full strip dimension. For example, insert (0,200) in a 300×600 strip gives
    // a 300×200 slice.
    var insert = host.GetInsertSliceSize();
    sliceMain = new System.Drawing.RectangleF(
      stripMain.X,
      stripMain.Y,
      Math.Max(1f, insert.Width > 1f ? insert.Width : fullStrip.Width),
      Math.Max(1f, insert.Height > 1f ? insert.Height : fullStrip.Height));
    return true;
  }

  /// <summary>Slide preview along the hovered strip's real extent; do not snap to average insert model.</summary>
  static System.Drawing.RectangleF PlaceMergePreviewAlongSlice(
    DockablePanel panel,
    System.Drawing.RectangleF slice,
    System.Drawing.RectangleF stripHint,
    System.Drawing.PointF? freeOriginOverride = null)
  {
    // The location is taken from the override when given, otherwise from the panel's FreeOrigin.
    // The strip extent (or the slice, when the strip is degenerate) sets how far the preview may
    // slide.
    var origin = freeOriginOverride ?? panel.FreeOrigin;
    float x = origin.X;
    float y = origin.Y;
    float freeH = stripHint.Height > 1f ? stripHint.Height : slice.Height;
    float freeW = stripHint.Width > 1f ? stripHint.Width : slice.Width;

    // A vertical merge locks x to the slice and lets y slide; a horizontal merge does the reverse.
    // For example, slice Y 100 with height 200 and strip height 600 bounds y to 30…770. The
    // returned rectangle always has the slice's size.
    if (panel.PreviewDrop.MergeOrientation == SplitOrientation.Vertical)
    {
      x = slice.X;
      y = Math.Clamp(y, slice.Y - slice.Height * 0.35f, slice.Bottom + freeH - slice.Height * 0.65f);
    }
    else
    {
      y = slice.Y;
      x = Math.Clamp(x, slice.X - slice.Width * 0.35f, slice.Right + freeW - slice.Width * 0.65f);
    }

    return new System.Drawing.RectangleF(x, y, slice.Width, slice.Height);
  }

  /// <summary>
  /// Requires an open popup and loaded main and free-host controls. It converts both corners to
  /// screen coordinates and hands off to the screen mapper. Any exception becomes false.
  /// </summary>
  static bool TryMapMainRectToFreeHost(System.Drawing.RectangleF mainRect, out System.Drawing.RectangleF freeHostRect)
  {
    freeHostRect = default;
    try
    {
      if (_windowingFreePopup is null || _windowingFreePopup.IsClosed || _mainSkiaControl is null || !_mainSkiaControl.IsLoaded)
        return false;

      var freeHost = _windowingFreePopup.SkiaContent;
      if (freeHost is null || !freeHost.IsLoaded)
        return false;

      var screenTl = _mainSkiaControl.PointToScreen(new System.Windows.Point(mainRect.Left, mainRect.Top));
      var screenBr = _mainSkiaControl.PointToScreen(new System.Windows.Point(mainRect.Right, mainRect.Bottom));

      return TryMapScreenRectToFreeHost(screenTl, screenBr, out freeHostRect);
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Converts the HUD rectangle to screen coordinates in one of three ways. First choice: the
  /// dock's screen bounds plus HUD coordinates times DPI scale, for example dock left 100 + 50 ×
  /// 1.5 = 175. Next: the HUD Skia control's PointToScreen when it is loaded. Last: the overlay
  /// window's own PointToScreen.
  /// </summary>
  static bool TryMapHudRectToFreeHost(System.Drawing.RectangleF hudRect, out System.Drawing.RectangleF freeHostRect)
  {
    freeHostRect = default;
    try
    {
      if (_windowingFreePopup is null || _windowingFreePopup.IsClosed || _hudOverlay is null || _hudOverlay.IsClosed)
        return false;

      var freeHost = _windowingFreePopup.SkiaContent;
      var hudSkia = _hudOverlay.SkiaContent;
      if (freeHost is null)
        return false;

      System.Windows.Point screenTl;
      System.Windows.Point screenBr;

      var dock = _hudOverlay.GetDockBoundsOnScreen();
      var dpi = hudSkia is null
        ? default(System.Windows.DpiScale)
        : System.Windows.Media.VisualTreeHelper.GetDpi(hudSkia);
      // The DPI path needs non-empty dock bounds and a positive scale. A null HUD Skia control
      // gives a default DpiScale, so the method falls through to the PointToScreen paths.
      if (!dock.IsEmpty && dpi.DpiScaleX > 0 && dpi.DpiScaleY > 0)
      {
        screenTl = new System.Windows.Point(
          dock.Left + hudRect.Left * dpi.DpiScaleX,
          dock.Top + hudRect.Top * dpi.DpiScaleY);
        screenBr = new System.Windows.Point(
          dock.Left + hudRect.Right * dpi.DpiScaleX,
          dock.Top + hudRect.Bottom * dpi.DpiScaleY);
      }
      else if (hudSkia is not null && hudSkia.IsLoaded)
      {
        screenTl = hudSkia.PointToScreen(new System.Windows.Point(hudRect.Left, hudRect.Top));
        screenBr = hudSkia.PointToScreen(new System.Windows.Point(hudRect.Right, hudRect.Bottom));
      }
      else
      {
        screenTl = _hudOverlay.PointToScreen(new System.Windows.Point(hudRect.Left, hudRect.Top));
        screenBr = _hudOverlay.PointToScreen(new System.Windows.Point(hudRect.Right, hudRect.Bottom));
      }

      return TryMapScreenRectToFreeHost(screenTl, screenBr, out freeHostRect);
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Converts screen corners into free-host coordinates by dividing the offsets from the popup
  /// origin by the device scale. For example, screen x 500 with origin 200 at scale 1.25 gives 240.
  /// </summary>
  static bool TryMapScreenRectToFreeHost(
    System.Windows.Point topLeftScreen,
    System.Windows.Point bottomRightScreen,
    out System.Drawing.RectangleF freeHostRect)
  {
    freeHostRect = default;

    if (_windowingFreePopup is null || _windowingFreePopup.IsClosed)
      return false;

    var freeHost = _windowingFreePopup.SkiaContent;
    if (freeHost is null)
      return false;

    try
    {
      // Use native client origin, not WPF `PointFromScreen`: uneven HUD vs popup DPI scale +
      // torn down CEF sizing can skew the inverse map and makes dropped panels appear ~130px off.
      if (TryGetNativeClientTransform(_windowingFreePopup, freeHost, out var clientOrigin, out var scaleX, out var scaleY))
      {
        float wLeft = (float)((topLeftScreen.X - clientOrigin.X) / scaleX);
        float wTop = (float)((topLeftScreen.Y - clientOrigin.Y) / scaleY);
        float wW = (float)((bottomRightScreen.X - topLeftScreen.X) / scaleX);
        float wH = (float)((bottomRightScreen.Y - topLeftScreen.Y) / scaleY);
        // A native result of 1 or less in either dimension is discarded in favour of the WPF
        // inverse map below, rather than returned.
        if (wW > 1f && wH > 1f)
        {
          freeHostRect = new System.Drawing.RectangleF(wLeft, wTop, wW, wH);
          return true;
        }
      }

      var tl = freeHost.PointFromScreen(topLeftScreen);
      var br = freeHost.PointFromScreen(bottomRightScreen);

      float w = (float)(br.X - tl.X);
      float h = (float)(br.Y - tl.Y);
      // A degenerate WPF result fails the whole mapping.
      if (w < 1f || h < 1f)
        return false;

      freeHostRect = new System.Drawing.RectangleF((float)tl.X, (float)tl.Y, w, h);
      return true;
    }
    catch
    {
      return false;
    }
  }

  /// Dips→device scale from <see cref="PresentationSource"/> / HWND client origin (DWM pick).
  static bool TryGetNativeClientTransform(
    SyrarixPopup popup,
    System.Windows.FrameworkElement visual,
    out System.Drawing.Point clientOrigin,
    out double scaleX,
    out double scaleY)
  {
    // Both outputs are reset first, so a false return leaves the origin empty and the scales at
    // zero.
    clientOrigin = System.Drawing.Point.Empty;
    scaleX = scaleY = 0;

    var src = System.Windows.PresentationSource.FromVisual(visual);
    var transform = src?.CompositionTarget?.TransformToDevice;
    // The scale comes from the composition target's device transform. If that is unavailable, the
    // visual's DPI is used instead.
    scaleX = transform?.M11 ?? 0;
    scaleY = transform?.M22 ?? 0;
    if (scaleX <= 0 || scaleY <= 0)
    {
      var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(visual);
      scaleX = dpi.DpiScaleX;
      scaleY = dpi.DpiScaleY;
    }

    // With finite Left/Top, the origin is the popup's Left/Top times the scale, rounded. For
    // example, Left 100 at scale 1.5 gives 150. Otherwise the native window location is used.
    if (scaleX > 0 && scaleY > 0 &&
        !double.IsNaN(popup.Left) && !double.IsInfinity(popup.Left) &&
        !double.IsNaN(popup.Top) && !double.IsInfinity(popup.Top))
    {
      clientOrigin = new System.Drawing.Point(
        (int)Math.Round(popup.Left * scaleX),
        (int)Math.Round(popup.Top * scaleY));
      return true;
    }

    var hwnd = popup.Handle;
    if (hwnd == System.IntPtr.Zero)
      return false;

    var native = Win32Helpers.GetWindowLocation(hwnd);
    if (native.IsEmpty)
      return false;

    // If no scale is known yet, it is derived from the native window width divided by the WPF
    // width. Height falls back to the horizontal scale, and an unknown width gives 1.0.
    if (scaleX <= 0 || scaleY <= 0)
    {
      double wpfW = popup.ActualWidth > 1 ? popup.ActualWidth : popup.Width;
      double wpfH = popup.ActualHeight > 1 ? popup.ActualHeight : popup.Height;
      scaleX = wpfW > 1 ? native.Width / wpfW : 1.0;
      scaleY = wpfH > 1 ? native.Height / wpfH : scaleX;
    }

    if (scaleX <= 0 || scaleY <= 0)
      return false;

    clientOrigin = native.Location;
    return true;
  }


  /// Removes a HUD entry from the overlay registry without disposing it (caller owns the control
  /// and is responsible for re-parenting / disposing it).
  static void DetachOverlayEntryKeepControl(string key, Core.Control control)
  {
    // The HUD overlay entry is always dropped. During a presentation handoff, a control parented
    // to the free panel is detached with its presented frame kept; otherwise its free-panel entry
    // is removed plainly.
    _hudOverlayPanel?.RemoveEntryWithoutDispose(key);

    if (_windowingPresentationHandoffActive && _windowingFreePanel is not null && ReferenceEquals(control.Parent, _windowingFreePanel))
      _windowingFreePanel.DetachEntryPreservingPresentedFrame(key);
    else
      _windowingFreePanel?.RemoveEntryWithoutDispose(key);
  }

  /// <summary>
  /// On the right edge, the edit window is pinned to stack slot 0 and the insights window to slot
  /// 1. Every other panel takes the next free slot on its edge.
  /// </summary>
  static void AssignHostStackOrder(DockablePanel panel, PlaceholderDock edge)
  {
    if (ReferenceEquals(panel, _editWindow) && edge == PlaceholderDock.Right)
    {
      panel.DockStackOrder = 0;
      return;
    }

    if (ReferenceEquals(panel, _insightsWindow) && edge == PlaceholderDock.Right)
    {
      panel.DockStackOrder = 1;
      return;
    }

    // Append HUD panes in the order they are opened instead of inserting before
    // an existing pane. New panes in the middle of a column look detached and
    // cause tab/gear controls to visually drift while the parent host is resizing.
    panel.DockStackOrder = GetNextHostStackOrder(edge);
  }

  /// <summary>
  /// Re-pins both the host and the area stack order for right-edge hosts that hold the edit or
  /// insights window. Hosts without either window keep their order.
  /// </summary>
  static void SyncProductionRightStackOrders()
  {
    foreach (var host in _windowingHosts.Values)
    {
      if (host.Edge != PlaceholderDock.Right)
        continue;

      foreach (var area in host.EnumerateAreas())
      {
        if (ReferenceEquals(area, _editWindow))
        {
          host.StackOrder = 0;
          area.DockStackOrder = 0;
        }
        else if (ReferenceEquals(area, _insightsWindow))
        {
          host.StackOrder = 1;
          area.DockStackOrder = 1;
        }
      }
    }
  }

  /// <summary>
  /// Returns one more than the highest host stack order on the edge, or 0 when the edge has no
  /// hosts. For example, orders 0 and 2 give 3.
  /// </summary>
  static int GetNextHostStackOrder(PlaceholderDock edge)
  {
    int max = -1;
    foreach (var host in _windowingHosts.Values)
    {
      if (host.Edge == edge && host.StackOrder > max)
        max = host.StackOrder;
    }

    return max + 1;
  }

  static System.Drawing.SizeF MeasureWindowingFreePanel(DockablePanel panel, System.Drawing.SizeF viewport)
  {
    // For an edge preview over an Area surface, the real main strip size is used when it is
    // non-degenerate. Other edge previews get the panel's layout thickness across the edge and the
    // viewport span (at least 80) along it.
    if (panel.PreviewDrop.Kind == DockDropKind.Edge)
    {
      if (panel.PreviewDrop.Surface == DockDropSurface.Area)
      {
        var stripMainPreview = GetMainStripShellRect(panel.PreviewDrop.Edge, includePreview: true);
        if (stripMainPreview.Width > 1 && stripMainPreview.Height > 1)
          return stripMainPreview.Size;
      }

      var edge = panel.PreviewDrop.Edge;
      float thickness = panel.GetLayoutThickness();
      var insets = GetWindowingDockInsets(includeFreeEdgePreviews: true);
      int shift = Math.Abs(_hudRightEdgeHorizontalShift);
      return edge switch
      {
        PlaceholderDock.Right or PlaceholderDock.Left =>
          new System.Drawing.SizeF(thickness, Math.Max(80f, viewport.Height)),
        _ =>
          new System.Drawing.SizeF(Math.Max(80f, viewport.Width - insets.Left - insets.Right - shift), thickness)
      };
    }

    // A merge preview over an Area surface takes the host's insert slice size. Every other case
    // measures as the panel's free size.
    if (panel.PreviewDrop.Kind == DockDropKind.Merge && panel.PreviewDrop.MergeHost is not null)
    {
      if (panel.PreviewDrop.Surface == DockDropSurface.Area)
      {
        var slice = panel.PreviewDrop.MergeHost.GetInsertSliceSize();
        if (slice.Width > 1 && slice.Height > 1)
          return slice;
      }
    }

    return new System.Drawing.SizeF(panel.FreeWidth, panel.FreeHeight);
  }

  static System.Drawing.RectangleF ArrangeWindowingFreePanel(
    DockablePanel panel,
    System.Drawing.SizeF viewport,
    System.Drawing.SizeF size)
  {
    // The result depends on PreviewDrop.Kind: an edge strip, a merge slice along a host, or the
    // plain free rectangle. Each result is mapped into free-host coordinates when the panel sits
    // on the free host.
    bool onFreeHost = IsFreePanelOnFreeHost(panel);
    if (panel.PreviewDrop.Kind == DockDropKind.Edge)
    {
      if (onFreeHost && panel.PreviewDrop.Surface == DockDropSurface.Area)
      {
        var mapped = ComputeMainEdgePreviewFreeHostRect(panel.PreviewDrop.Edge);
        if (mapped.Width > 1f)
          return panel.ResolveArrangedRect(mapped);
      }

      // Edge previews that are not main-shell strips are laid out with the same strip geometry as
      // real hosts. They use the next stack slot, so the preview sits outside the hosts already on
      // that edge.
      var previewSize = MeasureWindowingFreePanel(panel, GetHudViewportSize());
      var edge = panel.PreviewDrop.Edge;
      int stackOrder = GetNextHostStackOrder(edge);
      var hudViewport = GetHudViewportSize();
      var hudStrip = ComputeEdgeStripRect(
        edge,
        stackOrder,
        previewSize,
        hudViewport.Width > 1f ? hudViewport : viewport,
        excludeHostId: null);

      if (onFreeHost && TryMapHudRectToFreeHost(hudStrip, out var mappedHud))
        return panel.ResolveArrangedRect(mappedHud);

      return panel.ResolveArrangedRect(hudStrip);
    }

    if (panel.PreviewDrop.Kind == DockDropKind.Merge && panel.PreviewDrop.MergeHost is not null)
    {
      var host = panel.PreviewDrop.MergeHost;
      if (onFreeHost)
      {
        if (panel.PreviewDrop.Surface == DockDropSurface.Area)
        {
          var mapped = ComputeMainMergePreviewFreeHostRect(panel, host);
          if (mapped.Width > 1f)
            return panel.ResolveArrangedRect(mapped);
        }
      }

      // Without host bounds there is no insert slice to copy, so the preview keeps the panel's
      // free size.
      var mergeSize = host.Bounds.Width > 1f
        ? host.GetInsertSliceSize()
        : new System.Drawing.SizeF(panel.FreeWidth, panel.FreeHeight);
      float x = panel.FreeOrigin.X;
      float y = panel.FreeOrigin.Y;
      var bounds = host.Bounds;
      // Same sliding rule as PlaceMergePreviewAlongSlice, but bounded by the host itself. For
      // example, host Y 0 to 800 with slice height 200 keeps y in −70…670.
      if (bounds.Width > 1f && bounds.Height > 1f)
      {
        if (panel.PreviewDrop.MergeOrientation == SplitOrientation.Vertical)
        {
          x = bounds.X;
          y = Math.Clamp(y, bounds.Y - mergeSize.Height * 0.35f, bounds.Bottom - mergeSize.Height * 0.65f);
        }
        else
        {
          y = bounds.Y;
          x = Math.Clamp(x, bounds.X - mergeSize.Width * 0.35f, bounds.Right - mergeSize.Width * 0.65f);
        }
      }

      var mergeRect = new System.Drawing.RectangleF(x, y, mergeSize.Width, mergeSize.Height);
      if (onFreeHost && TryMapHudRectToFreeHost(mergeRect, out var mergeMapped))
        return panel.ResolveArrangedRect(mergeMapped);

      return panel.ResolveArrangedRect(mergeRect);
    }

    var desired = new System.Drawing.SizeF(panel.FreeWidth, panel.FreeHeight);
    var free = new System.Drawing.RectangleF(panel.FreeOrigin.X, panel.FreeOrigin.Y, desired.Width, desired.Height);

    if (onFreeHost)
    {
      if (TryMapHudRectToFreeHost(free, out var mapped))
        return panel.ResolveArrangedRect(mapped);

      // Mid layout transition panels can carry a transient 1×1 FreeOrigin from exit
      // animation endpoints. Freeze Bounds until a real HUD rect is available again
      // so the panel does not fly off-screen while CEF is mid-snapshot.
      if (panel.IsLayoutAnimating && panel.Bounds.Width > 1f)
        return panel.Bounds;
    }

    return panel.ResolveArrangedRect(free);
  }

  /// <summary>
  /// Writes the chosen display thickness back to host.Thickness. The areas' dock thickness is
  /// synced only when that value is within 0.5 of the preferred thickness. Side strips are 12
  /// shorter than the viewport, matching the 6 offset used by ComputeEdgeStripRect.
  /// </summary>
  static System.Drawing.SizeF MeasureWindowingHost(DockHostPanel host, System.Drawing.SizeF viewport)
  {
    var insets = GetWindowingDockInsets(includeFreeEdgePreviews: true);
    int shift = Math.Abs(_hudRightEdgeHorizontalShift);
    float measuredThickness = PreferredHostThickness(host);
    float displayThickness = host.Edge == PlaceholderDock.Right
      ? ResolveFittedRightHostThickness(host, viewport)
      : Math.Max(100f, host.Thickness);

    host.Thickness = displayThickness;
    if (Math.Abs(displayThickness - measuredThickness) < 0.5f)
      host.SyncAreaDockThicknessFromHost();

    return host.Edge switch
    {
      PlaceholderDock.Right or PlaceholderDock.Left =>
        new System.Drawing.SizeF(displayThickness, Math.Max(80f, viewport.Height - 12f)),
      _ =>
        new System.Drawing.SizeF(
          Math.Max(80f, viewport.Width - (insets.Left > 0f ? insets.Left + 6f : 6f) - (insets.Right > 0f ? insets.Right + 6f : 6f) - shift),
          displayThickness)
    };
  }

  static System.Drawing.RectangleF ArrangeWindowingHost(
    DockHostPanel host,
    System.Drawing.SizeF viewport,
    System.Drawing.SizeF size)
  {
    // Measures the host again, then positions it with the host's own stack order.
    var measured = MeasureWindowingHost(host, viewport);
    return ComputeEdgeStripRect(host.Edge, host.StackOrder, measured, viewport, excludeHostId: null);
  }

  /// <summary>
  /// Same geometry as HUD overlay <c>HandleHudOverlayLayout</c>: insets from HUD measure, strip width from measured host size,
  /// stack offset beyond neighbors, and fixed <see cref="_hudRightEdgeHorizontalShift"/> only on the right edge.
  /// </summary>
  static System.Drawing.RectangleF ComputeEdgeStripRect(
    PlaceholderDock edge,
    int stackOrder,
    System.Drawing.SizeF size,
    System.Drawing.SizeF viewport,
    string excludeHostId)
  {
    // Each side gets padding of its inset plus 6, or just 6 when that inset is zero. The stack
    // offset pushes the strip inward past the hosts stacked outside it.
    var insets = GetWindowingDockInsets(includeFreeEdgePreviews: true);
    int rightShift = Math.Abs(_hudRightEdgeHorizontalShift);
    float stackOffset = GetWindowingHostStackOffsetOutside(edge, stackOrder, excludeHostId);
    float leftPad = insets.Left > 0f ? insets.Left + 6f : 6f;
    float rightPad = insets.Right > 0f ? insets.Right + 6f : 6f;
    float bodyHeight = Math.Max(0f, viewport.Height - 12f);

    switch (edge)
    {
    // Bottom strips grow up from the viewport bottom. For example, viewport height 800, offset 20
    // and strip height 200 give y 580, clamped at 0.
    case PlaceholderDock.Bottom:
    {
      float stripWidth = Math.Max(80f, viewport.Width - leftPad - rightPad - rightShift);
      float stripHeight = size.Height;
      float x = leftPad;
      float y = Math.Max(0f, viewport.Height - stackOffset - stripHeight);
      return new System.Drawing.RectangleF(x, y, stripWidth, stripHeight);
    }
    case PlaceholderDock.Top:
    {
      float stripWidth = Math.Max(80f, viewport.Width - leftPad - rightPad - rightShift);
      return new System.Drawing.RectangleF(leftPad, stackOffset, stripWidth, size.Height);
    }
    case PlaceholderDock.Left:
      return new System.Drawing.RectangleF(stackOffset, 6f, size.Width, bodyHeight);
    // Right strips are measured leftward from the viewport width minus the shift, the offset and
    // the strip width. For example, 1200 − 20 − 0 − 300 gives x 880.
    case PlaceholderDock.Right:
      return new System.Drawing.RectangleF(
        Math.Max(0f, viewport.Width - rightShift - stackOffset - size.Width),
        6f,
        size.Width,
        bodyHeight);
    default:
      return new System.Drawing.RectangleF(0f, 0f, size.Width, size.Height);
    }
  }

  /// <summary>
  /// A host with a single area uses that area's DockThickness; other hosts use their own thickness.
  /// Both have a floor of 100.
  /// </summary>
  static float PreferredHostThickness(DockHostPanel host)
  {
    // For the permanent Edit/Insights panels, the live tab-strip width is the
    // useful thickness. Re-applying stale DockThickness here can make the second
    // column collapse back into the first after an expensive WPF/CEF resize.
    var area = host.SingleArea;
    if (area is not null)
      return Math.Max(100f, area.DockThickness);

    return Math.Max(100f, host.Thickness);
  }

  static bool HostContainsPanel(DockHostPanel host, DockablePanel panel)
  {
    // Compares by reference; a null panel is never contained.
    if (panel is null)
      return false;

    foreach (var area in host.EnumerateAreas())
    {
      if (ReferenceEquals(area, panel))
        return true;
    }

    return false;
  }


  /// <summary>Settings sidebar width used by the overlay when cramping edge strips.</summary>
  static float GetHudSidebarWidth()
  {
    // Uses the sidebar entry's measured width when it is larger than 1. Otherwise it estimates one
    // icon plus padding on both sides.
    if (_hudOverlayPanel is not null &&
        _hudOverlayPanel.TryGetEntryBounds(HudSidebarKey, out var sidebarBounds) &&
        sidebarBounds.Width > 1f)
      return sidebarBounds.Width;

    return _iconSize + (2f * _panelPadding);
  }

  /// <summary>
  /// Width left for side strips on <paramref name="edge"/> once the opposite side's strips and the sidebar are reserved.
  /// </summary>
  static float GetMaxDockOccupancyForSidebar(System.Drawing.SizeF viewport, PlaceholderDock edge)
  {
    // Returns 960 when no viewport width is known even after asking the HUD. Every edge except
    // Right is measured against the right side as its partner, including Top and Bottom.
    if (viewport.Width < 1f)
      viewport = GetHudViewportSize();
    if (viewport.Width < 1f)
      return 960f;

    var partner = edge == PlaceholderDock.Right
      ? PlaceholderDock.Left
      : PlaceholderDock.Right;

    // Each partner host reserves its thickness (at least 100) plus 6 of separation.
    float partnersOccupied = 0f;
    int partnerStrips = 0;
    foreach (var h in _windowingHosts.Values)
    {
      if (h.Edge != partner)
        continue;
      partnersOccupied += Math.Max(100f, h.Thickness);
      partnerStrips++;
    }

    if (partnerStrips > 0)
      partnersOccupied += partnerStrips * 6f;

    float sidebarW = GetHudSidebarWidth();
    // For example, width 1600, shift 0 and sidebar 48 with one 300-thick left host give 1600 − 4 −
    // 48 − 306 = 1242, with a floor of 100.
    return Math.Max(100f, viewport.Width + _hudRightEdgeHorizontalShift - 4f - sidebarW - partnersOccupied);
  }

  static float GetMaxRightDockOccupancyForSidebar(System.Drawing.SizeF viewport) =>
    GetMaxDockOccupancyForSidebar(viewport, PlaceholderDock.Right);

  static float GetMaxThicknessForEdgePanel(DockablePanel panel)
  {
    var viewport = GetHudViewportSize();

    switch (panel.Dock)
    {
    case PlaceholderDock.Bottom:
    case PlaceholderDock.Top:
      // Top and bottom panels may take 55% of the viewport height. For example, 900 gives 495,
      // with a floor of 100, or 960 when the height is unknown.
      if (viewport.Height < 1f)
        return 960f;
      return Math.Max(100f, viewport.Height * 0.55f);

    default:
    {
      if (viewport.Width < 1f)
        return 960f;

      // Panels on any side other than Left are treated as Right, so they share the right-edge
      // budget.
      var baseEdge = panel.Dock == PlaceholderDock.Left
        ? PlaceholderDock.Left
        : PlaceholderDock.Right;
      float requestedOccupancy = GetMaxDockOccupancyForSidebar(viewport, baseEdge);

      // Reserve each other host's thickness on this edge plus 6px strip separation.
      float otherReserved = 0f;
      int siblingsOnEdge = 0;
      foreach (var h in _windowingHosts.Values)
      {
        if (h.Edge != baseEdge)
          continue;
        siblingsOnEdge++;
        if (HostContainsPanel(h, panel))
          continue;
        otherReserved += Math.Max(100f, h.Thickness);
      }

      if (siblingsOnEdge == 0)
        siblingsOnEdge = 1;

      float perEdgeSeparation = siblingsOnEdge * 6f;
      // Subtracts the other hosts on the same edge and 6 per host there. For example, 1242 with
      // one other 350-thick host, two hosts in total, gives 1242 − 350 − 12 = 880.
      float max = requestedOccupancy - otherReserved - perEdgeSeparation;

      return Math.Max(100f, max);
    }
    }
  }
}
