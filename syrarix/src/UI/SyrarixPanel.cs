/*
 * Hosts the Rhino viewport HUD overlay and a second popup spanning the whole virtual desktop (the
 * "free host") that carries floating windowing panels, with all state held in static fields shared
 * across the class. Each HUD entry is registered on the overlay panel under a key, and each
 * builder first calls EnsureHudOverlay, which must run on the Rhino UI thread. Floating panels are
 * registered by id and placed on either the free host or the HUD drag layer. A presentation
 * handoff keeps the free host shown until a destination surface has presented a frame and two
 * frame-clock ticks have passed, or until a timeout fires.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using syrarix.Data;
using syrarix.UI.Core;
using Icon = System.Drawing.Icon;

namespace syrarix.UI
{
  // ============================================================
  public partial class SyrarixPanel : System.Windows.Controls.UserControl
  {
    /// <summary>
    /// Returns a colour-negated copy of the icon: it renders the icon to a 32-bit ARGB bitmap,
    /// copies the locked pixel bytes into a managed buffer, subtracts each colour channel from 255,
    /// and writes the buffer back. For example, a pixel with R=200 becomes R=55. Alpha is left
    /// unchanged, so transparent areas stay transparent.
    /// </summary>
    static Icon InvertIcon(Icon original)
    {
      using var bmp = original.ToBitmap();
      var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
      var data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
      // Stride is negative for bottom-up bitmaps, so its absolute value is used. At 4 bytes per
      // pixel, rows need no padding, so the 4-byte loop stays aligned to pixels. A 16x16 icon has
      // a stride of 64, which gives 1024 bytes, or 256 pixels.
      int byteCount = Math.Abs(data.Stride) * data.Height;
      byte[] buffer = new byte[byteCount];
      System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, byteCount);

      // Format32bppArgb stores each pixel in memory as blue, green, red and alpha, so each step of
      // 4 covers exactly one pixel.
      for (int i = 0; i < byteCount; i += 4)
      {
        buffer[i] = (byte)(255 - buffer[i]);         // B
        buffer[i + 1] = (byte)(255 - buffer[i + 1]); // G
        buffer[i + 2] = (byte)(255 - buffer[i + 2]); // R
                                                     // buffer[i + 3] is alpha, usually keep unchanged
      }

      // Editing the managed buffer does not touch the bitmap, so the bytes must be copied back
      // before UnlockBits commits them.
      System.Runtime.InteropServices.Marshal.Copy(buffer, 0, data.Scan0, byteCount);
      bmp.UnlockBits(data);

      // The HICON is taken from the edited bitmap while it is still alive. The using declaration
      // disposes the bitmap only when the method exits.
      return Icon.FromHandle(bmp.GetHicon());
    }

    // ============================================================
    private static void ShowHUD()
    {
      // While a teardown is in progress nothing is rebuilt, so the teardown is not undone by
      // recreating its pieces.
      if (_tearingDownHud)
        return;

      // Each Create step below calls EnsureHudOverlay itself and does nothing when no overlay
      // panel exists, so a failed host simply yields no entries.
      EnsureDisplaySettingsSubscription();
      EnsureHudOverlay();
      CreateSidebar();
      CreateHudLegend();
      CreateHudStats();
      CreateHudTutorial();
      SyncEditSlideoutVisibility();
      SyncAssetsWindowVisibility();

      // These are recorded after the build, so they describe the document serial and dark-mode
      // state that this build used.
      _hudBuildDocSerial = ActiveDocSerial;
      _hudBuildDarkMode = Rhino.ApplicationSettings.AppearanceSettings.UsingDefaultDarkModeColors();
    }

    static void EnsureDisplaySettingsSubscription()
    {
      // The flag keeps repeated ShowHUD calls from stacking duplicate handlers on the static
      // system event.
      if (_displaySettingsSubscribed)
        return;

      Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
      _displaySettingsSubscribed = true;
    }

    /// <summary>
    /// SystemEvents can raise this event on a thread other than the UI thread, so the overlay
    /// updates are marshalled to a WPF dispatcher.
    /// </summary>
    static void OnDisplaySettingsChanged(object sender, EventArgs e)
    {
      void Update()
      {
        // The HUD is resized and re-anchored only while it is open. The free-overlay update below
        // checks its own popup state.
        if (_hudOverlay != null && !_hudOverlay.IsClosed)
        {
          _hudOverlay.UpdateContentSize();
          _hudOverlay.UpdateLocationFromDockTarget();
          _hudOverlayPanel?.RequestOverlayLayout();
        }

        UpdateDesktopOverlayWindowBounds(true);
        UpdateWindowingFreeOverlayBounds();
      }

      // The HUD overlay's dispatcher is preferred, then the desktop overlay popup's, then the
      // application's. If none exists, the change is ignored.
      var dispatcher = _hudOverlay?.Dispatcher
        ?? _desktopOverlayPopup?.Dispatcher
        ?? System.Windows.Application.Current?.Dispatcher;
      if (dispatcher == null)
        return;

      // The update runs inline when already on the dispatcher thread. Otherwise it is queued with
      // BeginInvoke, so the event thread does not wait on the UI.
      if (dispatcher.CheckAccess())
        Update();
      else
        dispatcher.BeginInvoke(new Action(Update));
    }

    // ============================================================
    // TUTORIAL
    static void CreateHudTutorial()
    {
      // Replaces the tutorial entry with a fresh panel bound to the current tutorial-mode setting.
      EnsureHudOverlay();
      if (_hudOverlayPanel == null) return;

      var oldTutorialPanel = _hudTutorialPanel;
      _hudTutorialPanel = new TutorialHudOverlayPanel(SyrarixData.GlobalSettings.TutorialModeActive);

      // The entry is measured as the whole viewport and placed at 0,0. It counts as visible only
      // while the tour is showing.
      _hudOverlayPanel.SetEntry(
        HudTutorialKey,
        _hudTutorialPanel,
        viewport => viewport,
        (viewport, _) => new RectangleF(0, 0, viewport.Width, viewport.Height),
        () => _hudTutorialPanel?.IsTourVisible == true,
        layer: HudOverlayLayer.MainOverlay);

      // The old panel is disposed only after the new one has taken its key, so the overlay never
      // holds a disposed panel.
      oldTutorialPanel?.Dispose();

      // The handler is moved only when the settings now hold a different binding instance.
      // Rebuilds with the same binding therefore do not add a second handler, and a replaced
      // binding stops notifying.
      if (!ReferenceEquals(_subscribedTutorialModeBinding, SyrarixData.GlobalSettings.TutorialModeActive))
      {
        if (_subscribedTutorialModeBinding != null)
          _subscribedTutorialModeBinding.PropertyChanged -= OnTutorialModeChanged;

        _subscribedTutorialModeBinding = SyrarixData.GlobalSettings.TutorialModeActive;
        _subscribedTutorialModeBinding.PropertyChanged += OnTutorialModeChanged;
      }
    }

    static void OnTutorialModeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Only changes to "Active" matter. Turning the mode on creates the desktop annotations, and
      // either way the entry is re-laid out so its visibility predicate is checked again.
      if (e.PropertyName != "Active")
        return;

      if (SyrarixData.GlobalSettings.TutorialModeActive.Active)
        EnsureTourAnnotationsOverlay();
      _hudOverlayPanel?.RequestEntryLayout(HudTutorialKey);
    }

    static void EnsureTourAnnotationsOverlay()
    {
      EnsureDesktopOverlayHost(false, false);
      if (_desktopOverlayPanel == null)
        return;

      // A new annotations panel is built when none exists, when the old one was disposed, or when
      // it is parented to a different desktop overlay panel.
      if (_tourAnnotationsPanel == null || _tourAnnotationsPanel.IsDisposed || _tourAnnotationsPanel.Parent != _desktopOverlayPanel)
      {
        _tourAnnotationsPanel = new TutorialAnnotationsPanel(SyrarixData.GlobalSettings.TutorialModeActive);
        _desktopOverlayPanel.SetTourOverlay(_tourAnnotationsPanel);
      }

      // The popup is raised without activation, so Rhino keeps keyboard focus.
      _desktopOverlayPopup?.BringToFrontNoActivate();
    }


    static void EnsureHudOverlay()
    {
      // Calls from any other thread throw rather than create WPF windows on the wrong thread.
      if (Rhino.RhinoApp.InvokeRequired)
        throw new InvalidOperationException("HUD overlays must be created on the Rhino UI thread.");

      // This guard covers construction and teardown. Nested calls made while the overlay is being
      // built return instead of building a second one.
      if (_creatingHudOverlay || _tearingDownHud)
        return;

      if (_hudOverlay != null)
      {
        // A closed overlay that is still referenced is neither refreshed nor replaced here. Its
        // Closed handler is what clears the fields.
        if (_hudOverlay.IsClosed)
        {
          return;
        }

        _hudOverlay.UpdateLocationFromDockTarget();
        _hudOverlayPanel?.RequestOverlayLayout();
        return;
      }

      _creatingHudOverlay = true;
      HudOverlayPanel? overlayPanel = null;
      SyrarixPopup? overlay = null;
      try
      {
        overlayPanel = new HudOverlayPanel();
        // The panel is published before the popup exists. The check after the test hook then
        // detects a panel that was replaced or a popup that was closed during construction, and
        // the new popup is abandoned.
        _hudOverlayPanel = overlayPanel;
        // The popup stretches over the Rhino viewport from its top-left corner, stays open on
        // deactivation, and takes its z-order from Rhino's owner window instead of being topmost.
        overlay = new SyrarixPopup(
          overlayPanel,
          -1f, -1f,
          animate: false,
          isHudOverlay: true)
        {
          DockTarget = PopupDockTarget.Viewport,
          StretchToDockTarget = true,
          Position = Anchor.TopLeft,
          Offset = Point.Empty,
          CloseOnDeactivate = false,
          AutoResizeToContentOnLayout = false,
          UseRhinoOwnerZOrder = true,
          Topmost = false,
        };

        HudOverlayConstructedForTests?.Invoke(overlay);
        if (overlay.IsClosed || _hudOverlayPanel != overlayPanel)
        {
          overlay.Close();
          if (_hudOverlayPanel == overlayPanel)
            _hudOverlayPanel = null;
          return;
        }

        _hudOverlay = overlay;
        overlay.HitTestFilter = overlayPanel.ContainsInteractiveSurface;
        // The fields are cleared only if this overlay is still the current one, so an older
        // overlay that closes late cannot null out a newer one.
        overlay.Closed += (_, _) =>
        {
          if (_hudOverlay != overlay)
            return;

          _hudOverlay = null;
          _hudOverlayPanel = null;
        };

        overlay.Show();
      }
      catch
      {
        // On failure the popup is closed. The panel is disposed only if it is still the shared
        // one, and the exception is rethrown. The finally block always clears the guard, so a
        // later call can retry.
        overlay?.Close();
        if (overlayPanel != null && _hudOverlayPanel == overlayPanel)
        {
          _hudOverlayPanel = null;
          overlayPanel.Dispose();
        }
        throw;
      }
      finally
      {
        _creatingHudOverlay = false;
      }
    }

    static void CreateSidebar()
    {
      EnsureHudOverlay();
      if (_hudOverlayPanel == null) return;

      // With an icon size of 32 and padding of 8, the sidebar is 32 + 2*8 = 48 wide.
      var desiredWidth = _iconSize + 2 * _panelPadding;

      // Keep the long-lived bindings alive — these are not disposed when
      // the panel rebuilds, but we do dispose the panel itself (below).
      EnsureInsightsSlideoutToggleBinding();
      // The three toggle bindings must exist before Build, because the sidebar receives them as
      // parameters.
      EnsureEditWindowToggleBinding();
      EnsureAssetsWindowToggleBinding();

      var oldPanel = _sideBarPanel;
      _sideBarPanel = HudSideBar.Build(
        SyrarixData.GlobalSettings,
        geocoder: SyrarixData.GlobalSettings.LocTime.GeocoderAdapter,
        onLocationSelected: _selectionHandler,
        size: _iconSize,
        panelPadding: _panelPadding,
        editBinding: _editWindowToggle,
        insightsBinding: _insightsSlideoutToggle,
        assetsBinding: _assetsWindowToggle,
        onExportClicked: () => Rhino.RhinoApp.RunScript("_syrarixExportAnalysis", false),
        assistantIcon: CreateAssistantWidgetIconBitmap(),
        onAssistantClicked: SpawnAssistantWidgetFromSidebar,
        authService: SyrarixData.AuthService);

      // The sidebar is offered the full viewport height at a fixed width. It is placed
      // right-aligned below the HUD top offset, using its measured height.
      _hudOverlayPanel.SetEntry(
        HudSidebarKey,
        _sideBarPanel,
        viewport => new SizeF(desiredWidth, viewport.Height),
        (viewport, measured) => new RectangleF(
          GetHudRightAlignedX(viewport, desiredWidth),
          GetHudTopOffset(),
          desiredWidth,
          measured.Height),
        layer: HudOverlayLayer.MainOverlay);

      oldPanel?.Dispose();
    }

    static void SpawnWindowingPlaceholderOnHud()
    {
      EnsureHudOverlay();
      if (_hudOverlayPanel == null) return;

      // The serial grows with every spawn, and the full value keeps each key and colour index
      // distinct. Only the cascade position wraps.
      var colorIndex = _windowingPlaceholderSerial++;
      // Cascade successive placeholders by a small offset so they
      // don't perfectly overlap each other when spawned repeatedly.
      // Wrap modulo the palette size.
      const int paletteSize = 6;
      const float cascadeStep = 32f;
      // Example: serial 2 places the panel at (184,184). Serial 6 wraps to cascade 0 and starts
      // again at (120,120).
      var cascadeIndex = colorIndex % paletteSize;

      var panel = CreateWindowingFreePanel(
        HudWindowingPlaceholderKeyPrefix + colorIndex, colorIndex);
      // Stagger starting positions diagonally.
      panel.FreeOrigin = new PointF(120f + cascadeIndex * cascadeStep,
                                    120f + cascadeIndex * cascadeStep);
      // This registers the panel on the free host, because keepOnHudSurface defaults to false.
      RegisterFreeWindowingPanel(panel);
      _hudOverlayPanel.RequestOverlayLayout();
      _hudOverlay?.BringToFrontNoActivate();
    }

    /// Factory for a free-floating placeholder panel bound to its own
    /// key and color index.
    static global::syrarix.UI.Core.PlaceholderPanel CreateWindowingFreePanel(string key, int colorIndex)
    {
      var panel = new global::syrarix.UI.Core.PlaceholderPanel(key, colorIndex, title: null)
      {
        Dock = global::syrarix.UI.Core.PlaceholderDock.None,
        IsNestedArea = false,
      };

      // The dock hint is refreshed after Dock is set to None, so it reflects the undocked state.
      panel.RefreshDockHint();
      WireWindowingFreePanelEvents(panel);
      return panel;
    }

    /// Wire the events every Windowing panel needs in order to take part
    /// in the move / dock-or-close flow.
    static void WireWindowingFreePanelEvents(global::syrarix.UI.Core.DockablePanel panel)
    {
      // The lambda captures this panel, so a close request closes exactly the panel that raised
      // it.
      panel.CloseRequested += () => CloseWindowingPanel(panel);
      // Whole-panel move/drag.
      panel.PlacementChanged += OnWindowingPlacementChanged;
      panel.DragStateChanged += OnWindowingDragStateChanged;
      // Snap decision.
      panel.ResolveDropTarget += ResolveWindowingDropTarget;
      // Snap / close on mouse release.
      panel.CommitDropRequested += CommitWindowingDrop;
      // Nested panels lift to a top-level floater when dragged.
      panel.ExtractFromHostRequested += ExtractWindowingAreaFromHost;
      // These two are delegate assignments rather than events, so wiring a panel again replaces
      // them instead of adding to them.
      panel.MapScreenPointToHudOverlay = MapScreenPointToHudOverlay;
      // Cap dock thickness for edge panels.
      panel.ResolveMaxDockThickness = () => GetMaxThicknessForEdgePanel(panel);
    }

    /// Map a screen point into HUD overlay content-local space. The
    /// primary path goes through the overlay's Skia content; if that is
    /// not loaded, fall back to the HUD overlay window's own mapping.
    static PointF? MapScreenPointToHudOverlay(PointF screen)
    {
      // Returns null when the HUD is missing or closed, or when mapping throws. PointFromScreen
      // throws if the visual has no presentation source.
      try
      {
        if (_hudOverlay == null || _hudOverlay.IsClosed)
          return null;

        var content = _hudOverlay.SkiaContent;
        if (content is { IsLoaded: true })
        {
          var local = content.PointFromScreen(new System.Windows.Point(screen.X, screen.Y));
          return new PointF((float)local.X, (float)local.Y);
        }

        var fallback =
          _hudOverlay.PointFromScreen(new System.Windows.Point(screen.X, screen.Y));
        return new PointF((float)fallback.X, (float)fallback.Y);
      }
      catch
      {
        return null;
      }
    }

    static void RegisterFreeWindowingPanel(
      DockablePanel panel,
      bool keepOnHudSurface = false)
    {
      // Panels are keyed by PanelId, so registering an id again replaces the earlier panel in the
      // dictionary.
      _windowingFreePanels[panel.PanelId] = panel;
      if (keepOnHudSurface)
        PlaceFreeWindowingPanelOnHudDragLayer(panel);
      else
        PlaceFreeWindowingPanelOnFreeHost(panel);
      // The layout refresh runs after placement, so it sees the panel on its new host.
      RefreshWindowingFreeOverlayLayout();
      // Restore the host popup's opacity if it was tucked under the HUD.
      RevealFreeOverlayAfterMorphArrange();
    }

    static void PlaceFreeWindowingPanelOnFreeHost(DockablePanel panel)
    {
      EnsureWindowingFreeOverlay();
      // The same panel object moves between hosts, so it is removed from the HUD without being
      // disposed.
      _hudOverlayPanel?.RemoveEntryWithoutDispose(panel.PanelId);
      _windowingFreePanel?.SetEntry(
        panel.PanelId,
        panel,
        viewport => MeasureWindowingFreePanel(panel, viewport),
        (viewport, size) => ArrangeWindowingFreePanel(panel, viewport, size),
        layer: HudOverlayLayer.DragLayer);
      // Seed the free panel's bounds immediately, unless a layout
      // animation is in progress.
      if (panel.IsLayoutAnimating)
        return;

      // FreeOrigin is in HUD coordinates and is mapped into free-host space. The size is clamped
      // to at least 1, so a panel with zero size still gets a non-empty rectangle. If the mapping
      // fails, the bounds are left as they were.
      if (TryMapHudRectToFreeHost(
            new RectangleF(panel.FreeOrigin.X, panel.FreeOrigin.Y,
              Math.Max(1f, panel.FreeWidth), Math.Max(1f, panel.FreeHeight)),
            out var seedScreen))
      {
        panel.Bounds = seedScreen;
      }
    }

    static void PlaceFreeWindowingPanelOnHudDragLayer(DockablePanel panel)
    {
      EnsureHudOverlay();
      _windowingFreePanel?.RemoveEntryWithoutDispose(panel.PanelId);
      _hudOverlayPanel?.SetEntry(
        panel.PanelId,
        panel,
        viewport => MeasureWindowingFreePanel(panel, viewport),
        (viewport, size) => ArrangeWindowingFreePanel(panel, viewport, size),
        containsInteractivePoint: null,
        layer: HudOverlayLayer.DragLayer);
      // On the HUD drag layer, FreeOrigin is already in HUD coordinates, so the bounds are set
      // directly with no mapping.
      if (!panel.IsLayoutAnimating)
        panel.Bounds = new RectangleF(panel.FreeOrigin.X, panel.FreeOrigin.Y,
          Math.Max(1f, panel.FreeWidth), Math.Max(1f, panel.FreeHeight));
    }

    static void EnsureWindowingFreeOverlay()
    {
      // An existing popup is reused: it is made visible, resynced to the desktop and made topmost
      // again, unless it is tucked under the HUD.
      if (_windowingFreePopup != null && !_windowingFreePopup.IsClosed
          && _windowingFreePanel != null)
      {
        if (_windowingFreePopup.Visibility != System.Windows.Visibility.Visible)
          _windowingFreePopup.Visibility = System.Windows.Visibility.Visible;
        UpdateWindowingFreeOverlayBounds();
        if (!_freeOverlayTuckedUnderHud)
          _windowingFreePopup.Topmost = true;
        return;
      }

      // Both the panel and the popup are sized to the virtual desktop. The popup is topmost and is
      // not owned by Rhino, so floating panels can leave the viewport.
      var desktopBounds = GetVirtualDesktopBounds();
      _windowingFreePanel = new HudOverlayPanel
      {
        FixedWidth = desktopBounds.Width,
        FixedHeight = desktopBounds.Height,
      };
      _windowingFreePopup = new SyrarixPopup(
        _windowingFreePanel,
        desktopBounds.Width,
        desktopBounds.Height,
        animate: false,
        isHudOverlay: true)
      {
        Left = desktopBounds.Left,
        Top = desktopBounds.Top,
        Width = desktopBounds.Width,
        Height = desktopBounds.Height,
        DockTarget = PopupDockTarget.None,
        StretchToDockTarget = false,
        Position = Anchor.TopLeft,
        Offset = Point.Empty,
        CloseOnDeactivate = false,
        AutoResizeToContentOnLayout = false,
        UseRhinoOwnerZOrder = false,
        Topmost = true,
      };
      _windowingFreePopup.HitTestFilter = _windowingFreePanel.ContainsInteractiveSurface;
      // A local copy is captured, so the region provider stays bound to this panel even after the
      // Closed handler clears the field.
      var freePanelForRegion = _windowingFreePanel;
      _windowingFreePopup.VisualRegionProvider = freePanelForRegion.GetVisualRegions;
      _windowingFreePopup.Closed += (_, _) =>
      {
        // On close, the handoff references are dropped along with the fields, so a later handoff
        // does not wait on a host that no longer exists.
        ClearWindowingHandoffReferences();
        _windowingFreePopup = null;
        _windowingFreePanel = null;
      };
      _windowingFreePopup.Show();
      UpdateWindowingFreeOverlayBounds();
    }

    static void UpdateWindowingFreeOverlayBounds()
    {
      if (_windowingFreePopup == null || _windowingFreePanel == null
          || _windowingFreePopup.IsClosed)
        return;

      var bounds = GetVirtualDesktopBounds();
      // An empty or unknown desktop rectangle leaves the popup untouched.
      if (bounds.Width <= 0 || bounds.Height <= 0)
        return;

      _windowingFreePanel.FixedWidth = bounds.Width;
      _windowingFreePanel.FixedHeight = bounds.Height;
      // A 0.5 tolerance avoids rewriting the window geometry over sub-pixel rounding. Left=0.3
      // against a bound of 0 counts as unchanged.
      var changed =
        Math.Abs(_windowingFreePopup.Left - bounds.Left) > 0.5
        || Math.Abs(_windowingFreePopup.Top - bounds.Top) > 0.5
        || Math.Abs(_windowingFreePopup.Width - bounds.Width) > 0.5
        || Math.Abs(_windowingFreePopup.Height - bounds.Height) > 0.5;
      // WindowState is forced to Normal before the geometry is set, so a maximized or minimized
      // state cannot override the bounds.
      _windowingFreePopup.WindowState = System.Windows.WindowState.Normal;
      if (changed)
      {
        _windowingFreePopup.Left = bounds.Left;
        _windowingFreePopup.Top = bounds.Top;
        _windowingFreePopup.Width = bounds.Width;
        _windowingFreePopup.Height = bounds.Height;
      }
      PinOverlayToPhysicalBounds(_windowingFreePopup, GetPhysicalDesktopOverlayBounds());
      // A layout is forced when the size changed or when the panel has not yet had a real size.
      if (changed || _windowingFreePanel.Bounds.Width <= 0 || _windowingFreePanel.Bounds.Height <= 0)
        _windowingFreePopup.SkiaContent?.ForceLayout(
          new SizeF(bounds.Width, bounds.Height));
    }

    static void HideWindowingFreeOverlayIfEmpty()
    {
      // The host is kept while it still holds panels or while a handoff is waiting for a presented
      // frame.
      if (HasWindowingFreeHostPanels() || _windowingPresentationHandoffActive)
        return;
      if (_windowingFreePopup == null || _windowingFreePopup.IsClosed)
        return;

      // The host is untucked before hiding, so it comes back topmost and opaque the next time it
      // is shown.
      UntuckFreeOverlayFromHudChrome();
      _windowingFreePanel?.ClearPresentedInteractiveBounds();

      if (_windowingFreePopup.Visibility == System.Windows.Visibility.Visible)
      {
        _windowingFreePopup.Opacity = 1;
        // The popup is hidden rather than closed, so the popup and its panel are reused later.
        _windowingFreePopup.Visibility = System.Windows.Visibility.Hidden;
      }
    }

    static void TuckFreeOverlayUnderHudChrome()
    {
      // The flag is set even when no popup exists, so EnsureWindowingFreeOverlay later leaves a
      // reused popup non-topmost.
      _freeOverlayTuckedUnderHud = true;
      if (_windowingFreePopup == null || _windowingFreePopup.IsClosed)
        return;

      _windowingFreePopup.UseRhinoOwnerZOrder = true;
      _windowingFreePopup.Topmost = false;
      // Opacity 0 hides the host visually while it stays open under Rhino's z-order, with the
      // Rhino main window as its owner.
      _windowingFreePopup.Opacity = 0;

      var rhinoHwnd = Rhino.RhinoApp.MainWindowHandle();
      // Make the Rhino main window the owner of the free overlay.
      if (rhinoHwnd != IntPtr.Zero)
        _windowingFreePopup.OwnerHandle = rhinoHwnd;

      // Z-update the HUD overlay only — no activation.
      _hudOverlay?.BringToFrontNoActivate();
    }

    static void UntuckFreeOverlayFromHudChrome()
    {
      if (!_freeOverlayTuckedUnderHud)
        return;

      _freeOverlayTuckedUnderHud = false;
      if (_windowingFreePopup == null || _windowingFreePopup.IsClosed)
        return;

      // This reverses the tuck. The owner is cleared only when the native window exists, and the
      // popup becomes topmost and fully opaque again.
      _windowingFreePopup.UseRhinoOwnerZOrder = false;
      // Symmetric to TuckFreeOverlayUnderHudChrome: clear the owner, but
      // only when the popup's native window exists.
      if (_windowingFreePopup.Handle != IntPtr.Zero
          && _windowingFreePopup.OwnerHandle != IntPtr.Zero)
        _windowingFreePopup.OwnerHandle = IntPtr.Zero;
      _windowingFreePopup.Topmost = true;
      _windowingFreePopup.Opacity = 1;
    }

    /// Restores full opacity of the Windowing free host.
    static void RevealFreeOverlayAfterMorphArrange()
    {
      if (_windowingFreePopup == null || _windowingFreePopup.IsClosed)
        return;
      // Only the opacity is restored. The owner and topmost state set by a tuck are left as they
      // are.
      if (_windowingFreePopup.Opacity < 1)
        _windowingFreePopup.Opacity = 1;
    }

    /// Re-layout and repaint the Windowing free host, or hide it when it
    /// has no panels.
    static void RefreshWindowingFreeOverlayLayout()
    {
      // During a handoff the host is only raised. Layout and hiding wait until the handoff
      // retires.
      if (_windowingPresentationHandoffActive)
      {
        if (_windowingFreePopup != null && !_windowingFreePopup.IsClosed)
          _windowingFreePopup.BringToFrontNoActivate();
        return;
      }

      if (!HasWindowingFreeHostPanels())
      {
        HideWindowingFreeOverlayIfEmpty();
        return;
      }

      EnsureWindowingFreeOverlay();
      UpdateWindowingFreeOverlayBounds();
      if (!_freeOverlayTuckedUnderHud)
        _windowingFreePopup?.BringToFrontNoActivate();
      _windowingFreePanel?.RequestOverlayLayout();

      // 800x600 is the fallback while the window has not been measured yet (ActualWidth of 1 or
      // less). The ! relies on EnsureWindowingFreeOverlay having just created the popup.
      var freeW = (float)(_windowingFreePopup!.ActualWidth > 1 ? _windowingFreePopup.ActualWidth : 800);
      var freeH = (float)(_windowingFreePopup.ActualHeight > 1 ? _windowingFreePopup.ActualHeight : 600);
      _windowingFreePopup.SkiaContent?.ForceLayout(new SizeF(freeW, freeH));
      _windowingFreePopup.SkiaContent?.InvalidateVisual();
    }

    static void ForceHudWindowingLayout()
    {
      var hud = _hudOverlay?.SkiaContent;
      if (hud == null || !hud.IsLoaded)
        return;

      // The same 800x600 fallback applies when the HUD window has no measured size yet.
      var hudW = (float)(_hudOverlay!.ActualWidth > 1 ? _hudOverlay.ActualWidth : 800);
      var hudH = (float)(_hudOverlay.ActualHeight > 1 ? _hudOverlay.ActualHeight : 600);
      hud.ForceLayout(new SizeF(hudW, hudH));
    }

    static void ForceMainWindowingLayout()
    {
      if (_mainSkiaControl == null || !_mainSkiaControl.IsLoaded)
        return;

      // This uses the control's actual size even when it is zero, because the loaded check is the
      // only guard.
      _mainSkiaControl.ForceLayout(new SizeF(
        (float)_mainSkiaControl.ActualWidth,
        (float)_mainSkiaControl.ActualHeight));
    }

    static void BeginWindowingPresentationHandoff(DockablePanel panel)
    {
      // Any earlier handoff is retired first. A new one starts only for a panel that is currently
      // on the free host and larger than 1x1.
      RetireWindowingPresentationHandoff();
      if (!IsFreePanelOnFreeHost(panel)
          || panel.Bounds.Width <= 1 || panel.Bounds.Height <= 1)
        return;

      EnsureWindowingFreeOverlay();
      if (_windowingFreePanel == null)
        return;

      // While this flag is set, Refresh and Hide keep the free host as it is.
      _windowingPresentationHandoffActive = true;
    }

    static void AwaitWindowingPresentationHandoff(
      SyrarixSkiaControl? destination,
      Action requestCommittedFrame)
    {
      // Without an active handoff, or without a destination, the frame is requested right away, so
      // callers can always use this method.
      if (!_windowingPresentationHandoffActive)
      {
        requestCommittedFrame();
        return;
      }

      if (destination == null)
      {
        RetireWindowingPresentationHandoff();
        requestCommittedFrame();
        return;
      }

      // The presented-frame event identifies the exact frame that has
      // reached a real render pass. The subsequent composition-tick
      // continuation is an additional barrier before the handoff retires.
      long committedFrameVersion = destination.RenderedFrameVersion + 1;
      EventHandler<SyrarixSkiaControl.FramePresentedEventArgs>? presented = null;
      presented = (_, args) =>
      {
        if (args.FrameVersion < committedFrameVersion)
          return;

        // The handler detaches itself first and then continues only if it is still the current
        // handler, so a superseded handoff does nothing.
        destination.FramePresented -= presented;
        if (!ReferenceEquals(_windowingHandoffPresentedHandler, presented))
          return;

        _windowingHandoffPresentedHandler = null;
        AwaitWindowingHandoffComposition(destination);
      };

      _windowingHandoffDestination = destination;
      _windowingHandoffPresentedHandler = presented;
      // Subscribing and arming the timer before the frame is requested ensures the presented event
      // cannot be missed.
      destination.FramePresented += presented;
      // Failsafe so a destination that never presents a frame cannot
      // strand the flag forever.
      ArmWindowingHandoffFailsafe(destination);
      requestCommittedFrame();
    }

    static void ArmWindowingHandoffFailsafe(SyrarixSkiaControl destination)
    {
      // Any previous timer is stopped, so only one failsafe runs at a time. Retire disarms this
      // timer when it fires.
      DisarmWindowingHandoffFailsafe();

      _windowingHandoffFailsafeTimer = new System.Windows.Threading.DispatcherTimer
      {
        Interval = WindowingHandoffFailsafeTimeout,
      };
      _windowingHandoffFailsafeTimer.Tick += (_, _) =>
      {
        if (StutterTrace.Enabled) StutterTrace.Emit("handoff.timeout", 0);
        RetireWindowingPresentationHandoff();
      };
      _windowingHandoffFailsafeTimer.Start();
    }

    static void DisarmWindowingHandoffFailsafe()
    {
      _windowingHandoffFailsafeTimer?.Stop();
      _windowingHandoffFailsafeTimer = null;
    }

    static void AwaitWindowingHandoffComposition(SyrarixSkiaControl destination)
    {
      StopWindowingHandoffCompositionWait();
      // Two passes: the first tick lowers the count to 1 and waits again, and the second tick
      // reaches 0 and retires the handoff.
      int passesRemaining = 2;
      // The token identifies this wait. Clearing or replacing it makes any callbacks still queued
      // for it return without effect.
      object token = new object();
      _windowingHandoffCompositionToken = token;

      // Wait for the configured number of frame-clock ticks before
      // retiring the handoff.

      void OnCompositionTick()
      {
        if (!ReferenceEquals(_windowingHandoffCompositionToken, token))
          return;

        if (--passesRemaining > 0)
        {
          SkiaFrameClock.AfterNextTick(OnCompositionTick, destination.Dispatcher);
          return;
        }

        _windowingHandoffCompositionToken = null;
        RetireWindowingPresentationHandoff();
      }

      SkiaFrameClock.AfterNextTick(OnCompositionTick, destination.Dispatcher);
    }

    static void StopWindowingHandoffCompositionWait()
    {
      _windowingHandoffCompositionToken = null;
    }

    /// <summary>
    /// Finish a host-pair handoff: detach the presented-frame hook,
    /// stop the failsafe, and bring the free host into its final state.
    /// </summary>
    static void RetireWindowingPresentationHandoff()
    {
      // The steps run in order, so no timer, tick or frame callback can retire the handoff again
      // after this call.
      StopWindowingHandoffCompositionWait();
      DisarmWindowingHandoffFailsafe();
      if (_windowingHandoffDestination != null
          && _windowingHandoffPresentedHandler != null)
      {
        _windowingHandoffDestination.FramePresented
          -= _windowingHandoffPresentedHandler;
      }
      _windowingHandoffDestination = null;
      _windowingHandoffPresentedHandler = null;
      bool wasHandoff = _windowingPresentationHandoffActive;
      _windowingPresentationHandoffActive = false;

      // If no handoff was active, retiring only hides an empty host.
      if (!wasHandoff)
      {
        HideWindowingFreeOverlayIfEmpty();
        return;
      }

      // Content arrived while the handoff was waiting: reveal and
      // normalize through the ordinary layout/Z path.
      if (HasWindowingFreeHostPanels())
      {
        // The flag is already cleared, so Refresh takes its full layout and z-order path.
        RefreshWindowingFreeOverlayLayout();
        return;
      }

      // No content arrived: fall back to the normal empty-overlay cleanup.
      HideWindowingFreeOverlayIfEmpty();
      // A layout is still forced at the popup's size after hiding, using the same 800x600
      // fallback.
      _windowingFreePanel?.RequestOverlayLayout();
      if (_windowingFreePopup?.SkiaContent != null && _windowingFreePopup.IsLoaded)
      {
        var freeW = (float)(_windowingFreePopup.ActualWidth > 1 ? _windowingFreePopup.ActualWidth : 800);
        var freeH = (float)(_windowingFreePopup.ActualHeight > 1 ? _windowingFreePopup.ActualHeight : 600);
        _windowingFreePopup.SkiaContent.ForceLayout(new SizeF(freeW, freeH));
      }
    }

    /// <summary>
    /// Called from the free host's Closed handler. It drops the handoff state without any hide or
    /// layout step, because that popup is closing.
    /// </summary>
    static void ClearWindowingHandoffReferences()
    {
      // Release the composition hook before dropping the destination it
      // references.
      StopWindowingHandoffCompositionWait();
      if (_windowingHandoffDestination != null
          && _windowingHandoffPresentedHandler != null)
      {
        _windowingHandoffDestination.FramePresented
          -= _windowingHandoffPresentedHandler;
      }
      _windowingHandoffDestination = null;
      _windowingHandoffPresentedHandler = null;
      _windowingPresentationHandoffActive = false;
    }

    /// <summary>
    /// Destination capture comes first and the panel's own capture last. Capture-lost notifications
    /// are ignored for the whole sequence so the moves between hosts do not end the drag. Errors
    /// are swallowed, and the ignore scope always ends.
    /// </summary>
    static void TransferWindowingMouseCaptureToFreeHost(DockablePanel panel)
    {
      try
      {
        // Ignore capture-lost notifications while capture moves between
        // hosts.
        panel.BeginIgnoreCaptureLost();
        EnsureWindowingFreeOverlay();
        // Destination first, then release any source host.
        var destinationSurface = _windowingFreePopup?.SkiaContent;
        if (destinationSurface != null && !destinationSurface.IsMouseCaptured)
          destinationSurface.CaptureMouse();
        if (_hudOverlay?.SkiaContent?.IsMouseCaptured == true)
          _hudOverlay.SkiaContent.ReleaseMouseCapture();
        if (_mainSkiaControl?.IsMouseCaptured == true)
          _mainSkiaControl.ReleaseMouseCapture();
        panel.CaptureMouse();
      }
      catch
      {
        // Capture is a best-effort handoff.
      }
      finally
      {
        panel.EndIgnoreCaptureLost();
      }
    }

    static bool IsFreePanelOnFreeHost(DockablePanel panel)
    {
      // Checks parent identity only, so a panel that is registered but parented elsewhere returns
      // false.
      return _windowingFreePanel != null
        && ReferenceEquals(panel.Parent, _windowingFreePanel);
    }
  }
}
