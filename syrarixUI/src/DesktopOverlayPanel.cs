/*
 * Hosts one or more assistant widgets on a transparent full-size overlay, along with a microphone
 * selector per widget, overlay popups, a single tooltip and an optional tour overlay, and
 * positions each of them itself instead of splitting its own rectangle among children. Widgets and
 * popups sit in z-ordered lists whose last entry is topmost: hit testing walks them from the end,
 * while Draw walks them from the start. Mouse input moves, resizes or activates widgets through a
 * small gesture state (resize, deferred prompt drag, drag) that captures the mouse until release.
 * Geometry changes mark the union of old and new inflated visual rectangles dirty. Popup and
 * tooltip show and hide calls bump version counters so that a late hide-animation callback cannot
 * remove a newer instance.
 */
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using syrarix.UI.Core.Services;
using SkiaSharp;

namespace syrarix.UI;

public sealed class DesktopOverlayPanel : Panel
{
    /// <summary>
    /// Resize grab bands reach this far outside the widget's resize edge rectangle.
    /// </summary>
    private const float ResizeOutsideHitThickness = 8f;
    /// <summary>
    /// Resize grab bands reach this far inside the edge rectangle; GetResizeHit combines both, so
    /// an edge at x 100 grabs points from 92 to 104.
    /// </summary>
    private const float ResizeInsideHitThickness = 4f;
    /// <summary>
    /// Gap kept from the overlay edges by the strict widget clamp and by popup placement; also the
    /// inset of the default right-top corner for new widgets.
    /// </summary>
    private const float DefaultMargin = 8f;
    /// <summary>
    /// Floor sizes for a widget that is not collapsed; the assistant's own minimum resize size wins
    /// when it is larger.
    /// </summary>
    private const float MinWidgetWidth = 320f;
    private const float MinWidgetHeight = 34f;
    /// <summary>
    /// Pointer travel in pixels before a press on the minimal prompt input turns into a drag; it is
    /// compared squared, so 4 becomes 16.
    /// </summary>
    private const float DeferredDragThreshold = 4f;
    /// <summary>
    /// InflateForDirty grows every recorded dirty rectangle by this much on each side.
    /// </summary>
    private const float DirtyPadding = 4f;
    /// <summary>
    /// A dropdown popup uses the room below its requested position only when that room is at least
    /// this tall; otherwise it gets the whole overlay height minus margins.
    /// </summary>
    private const float MinDropDownVisibleHeight = 96f;
    /// <summary>
    /// Vertical space between a widget's bottom edge and its microphone selector.
    /// </summary>
    private const float MicrophoneSelectorGap = 6f;
    /// <summary>
    /// Static, so every overlay instance in the process shares it. It starts at 0, is pushed into
    /// each new assistant's microphone service and changes only through SetGlobalMicrophoneDevice.
    /// </summary>
    private static int s_globalMicrophoneDeviceNumber;
    /// <summary>
    /// Z-ordered: index 0 is the primary widget and the last entry is the topmost for drawing and
    /// hit testing.
    /// </summary>
    private readonly List<WidgetEntry> _widgets = [];
    /// <summary>
    /// Also z-ordered with the last entry topmost; entries stay here during their hide animation,
    /// flagged IsClosing.
    /// </summary>
    private readonly List<PopupEntry> _popups = [];
    /// <summary>
    /// Only one tooltip exists at a time; showing a different presenter replaces this entry.
    /// </summary>
    private TooltipEntry? _tooltip;
    private Control? _tourOverlay;
    /// <summary>
    /// Default right-top corner for widgets that have none of their own, used only while their
    /// bounds are still uninitialized.
    /// </summary>
    private PointF? _initialRightTop;
    /// <summary>
    /// Widget being resized, dragged or waiting on a deferred drag; cleared on mouse up or when
    /// that widget is removed.
    /// </summary>
    private WidgetEntry? _activeInteractionWidget;
    /// <summary>
    /// OnMouseDown sets at most one of these three flags; a deferred prompt drag turns into a drag
    /// once the pointer passes DeferredDragThreshold.
    /// </summary>
    private bool _isDragging;
    private bool _isResizing;
    private bool _isDeferredPromptDrag;
    /// <summary>
    /// Last pointer position seen by a drag; DragWidget moves the widget by the delta from it and
    /// then replaces it.
    /// </summary>
    private PointF _lastPointer;
    private PointF _deferredDragStartPointer;
    /// <summary>
    /// ResizeWidget recomputes from these press-time values on every move instead of adding deltas
    /// step by step.
    /// </summary>
    private PointF _resizeStartPointer;
    private RectangleF _resizeStartBounds;
    /// <summary>
    /// Edges being dragged during a resize; _hoverResizeHit only tracks hover so the cursor can be
    /// reset once when the pointer leaves a band.
    /// </summary>
    private ResizeHit _activeResizeHit;
    private ResizeHit _hoverResizeHit;
    private BooleanBinding? _expertModeBinding;
    /// <summary>
    /// Kept so the same delegate can be unsubscribed when the binding changes and in Dispose.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _expertModeChangedHandler;

    /// <summary>
    /// Flags, so each corner is the union of two edges; GetResizeHit ORs in every edge the point
    /// lies in, and ResizeWidget tests each bit on its own.
    /// </summary>
    [Flags]
    private enum ResizeHit
    {
        None = 0,
        Left = 1 << 0,
        Right = 1 << 1,
        Top = 1 << 2,
        Bottom = 1 << 3,
        TopLeft = Top | Left,
        TopRight = Top | Right,
        BottomLeft = Bottom | Left,
        BottomRight = Bottom | Right,
    }

    /// <summary>
    /// Bookkeeping for one hosted popup: where it asked to appear, the size it asked for, where it
    /// was clamped to, and the inflated rectangle last marked dirty. Version increases on every
    /// show and hide so a hide-animation callback can tell whether it is still current.
    /// </summary>
    private sealed class PopupEntry(Guid id, Control content)
    {
        /// <summary>
        /// Settable because ShowOverlayPopup writes it again whenever an entry is reused.
        /// </summary>
        public Guid Id { get; set; } = id;
        public Control Content { get; } = content;
        public PointF RequestedPosition { get; set; }
        public SizeF DesiredSize { get; set; }
        public RectangleF Bounds { get; set; }
        /// <summary>
        /// Inflated by DirtyPadding; used as the repaint area when the popup moves or closes.
        /// </summary>
        public RectangleF LastVisualBounds { get; set; }
        /// <summary>
        /// RemovePopup invokes this only when notifyClosed is true, so it does not run when the
        /// content for an id is replaced.
        /// </summary>
        public Action? OnClosed { get; set; }
        public bool IsClosing { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Bookkeeping for the single tooltip, like PopupEntry, plus the anchor point last sent to the
    /// presenter so an unchanged anchor is not sent again.
    /// </summary>
    private sealed class TooltipEntry(Guid id, TooltipPresenter presenter)
    {
        public Guid Id { get; set; } = id;
        public TooltipPresenter Presenter { get; } = presenter;
        public PointF RequestedPosition { get; set; }
        public RectangleF Bounds { get; set; }
        public RectangleF LastVisualBounds { get; set; }
        public PointF LastAnchorPoint { get; set; }
        /// <summary>
        /// Tells a real anchor apart from the default PointF.Empty in LastAnchorPoint.
        /// </summary>
        public bool HasAnchorPoint { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Pill-shaped bar placed under an expanded widget that lists microphones in a drop-down. It
    /// reads and writes the device number only through the two delegates, so several selectors can
    /// share one stored value.
    /// </summary>
    private sealed class MicrophoneSelectorPanel : Panel
    {
        public const float DefaultHeight = 34f;
        private const float MicrophoneDropDownHorizontalInset = 12f;
        private readonly Func<int> _getDeviceNumber;
        private readonly Action<int> _setDeviceNumber;
        private readonly TextDropDown _dropDown;
        /// <summary>
        /// Devices behind the labels currently in the drop-down; a drop-down index maps straight
        /// into this list.
        /// </summary>
        private List<(int DeviceNumber, string ProductName)> _devices = [];

        public MicrophoneSelectorPanel(Func<int> getDeviceNumber, Action<int> setDeviceNumber)
        {
            _getDeviceNumber = getDeviceNumber;
            _setDeviceNumber = setDeviceNumber;
            // The same translucent panel color is reused for the opened list so it matches the
            // bar.
            SKColor selectorBackgroundColor = GetSelectorBackgroundColor();
            BackgroundColor = selectorBackgroundColor;
            ShadowColor = StyleManager.GetColor(ColorKey.SurfacePrimary);
            EnableDropShadow = true;
            ShadowDy = 1f;
            ShadowSigmaX = 2f;
            ShadowSigmaY = 2f;
            // Half of the 34 px height, which gives fully rounded ends.
            CornerRadius = DefaultHeight / 2f;
            Padding = new Padding(0f);

            _dropDown = new TextDropDown
            {
                PlaceholderText = "No microphones found",
                FixedHeight = DefaultHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(14f, 0f, 18f, 0f),
                DropDownOffset = new SizeF(0f, -2f),
                DropDownBackgroundColor = selectorBackgroundColor,
                DropDownHorizontalInset = MicrophoneDropDownHorizontalInset,
                ArrowOffset = new SizeF(-4f, 0f),
            };
            // Transparent state colors keep the drop-down from painting a background of its own
            // over the bar.
            _dropDown.OffColor = SKColors.Transparent;
            _dropDown.OnColor = SKColors.Transparent;
            _dropDown.OffHoverColor = SKColors.Transparent;
            _dropDown.OnHoverColor = SKColors.Transparent;
            // Through this provider the drop-down can fetch a freshly enumerated device list
            // itself, besides the refresh done in RefreshSelection.
            _dropDown.ItemsProvider = GetDeviceLabels;
            _dropDown.SelectionChanged += HandleSelectionChanged;
            AddChild(_dropDown);
            // Fills the items and selects the current device before the bar is first shown.
            RefreshSelection();
        }

        /// <summary>
        /// Enumerates devices again and selects the entry whose device number matches the shared
        /// value; FindIndex gives -1 when nothing matches, for example when the list is empty.
        /// </summary>
        public void RefreshSelection()
        {
            var labels = GetDeviceLabels();
            _dropDown.SetItems(labels);
            _dropDown.SelectedIndex = _devices.FindIndex(device => device.DeviceNumber == _getDeviceNumber());
            MarkDirty();
        }

        /// <summary>
        /// Width comes from FixedWidth, else from a positive finite available width, else 1; the
        /// desired size adds shadow padding around the 34 px body. Example: width 400 with a shadow
        /// padding of 3 on every side gives 406 x 40.
        /// </summary>
        public override void Measure(SizeF availableSize)
        {
            // A hidden selector reports zero size so it takes no room.
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            var shadowPadding = this.GetShadowPadding();
            float width = FixedWidth ?? (IsFinite(availableSize.Width) ? availableSize.Width : 1f);
            width = MathF.Max(1f, width);
            _dropDown.FixedWidth = width;
            _dropDown.Measure(new SizeF(width, DefaultHeight));
            DesiredSize = new SizeF(width + shadowPadding.Left + shadowPadding.Right, DefaultHeight + shadowPadding.Top + shadowPadding.Bottom);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
            {
                return;
            }

            // The drop-down gets the final rectangle minus shadow padding, never narrower or
            // shorter than 1.
            Bounds = finalRect;
            var shadowPadding = this.GetShadowPadding();
            var contentRect = new RectangleF(0f, 0f, MathF.Max(1f, finalRect.Width - shadowPadding.Left - shadowPadding.Right), MathF.Max(1f, finalRect.Height - shadowPadding.Top - shadowPadding.Bottom));
            _dropDown.FixedWidth = contentRect.Width;
            _dropDown.Arrange(contentRect);
        }

        /// <summary>
        /// localPoint is relative to this panel, so Bounds is added back because ContainsBodyPoint
        /// expects parent coordinates; points over the shadow fall through. Inside the body a
        /// drop-down hit wins, otherwise the panel itself is returned.
        /// </summary>
        protected override Control? HitTest(PointF localPoint)
        {
            if (!Visible ||
                !ContainsBodyPoint(new PointF(Bounds.X + localPoint.X, Bounds.Y + localPoint.Y)))
            {
                return null;
            }

            return base.HitTest(localPoint) ?? this;
        }

        /// <summary>
        /// Tests a point in parent coordinates against Bounds with the shadow padding removed from
        /// each side; the body size is floored at 0.
        /// </summary>
        public bool ContainsBodyPoint(PointF parentPoint)
        {
            if (!Visible)
            {
                return false;
            }

            var shadowPadding = this.GetShadowPadding();
            var bodyBounds = new RectangleF(
                Bounds.X + shadowPadding.Left,
                Bounds.Y + shadowPadding.Top,
                MathF.Max(0f, Bounds.Width - shadowPadding.Left - shadowPadding.Right),
                MathF.Max(0f, Bounds.Height - shadowPadding.Top - shadowPadding.Bottom));
            return bodyBounds.Contains(parentPoint);
        }

        /// <summary>
        /// Unhooks the selection handler before the base dispose runs.
        /// </summary>
        public override void Dispose()
        {
            _dropDown.SelectionChanged -= HandleSelectionChanged;
            base.Dispose();
        }

        /// <summary>
        /// Sets _devices as a side effect, and any exception from enumeration yields an empty list.
        /// A blank product name becomes a 1-based label, so device 0 shows as "Microphone 1".
        /// </summary>
        private List<string> GetDeviceLabels()
        {
            try
            {
                _devices = MicrophoneService.GetAvailableDevices();
            }
            catch
            {
                _devices = [];
            }

            return _devices.Select(device => string.IsNullOrWhiteSpace(device.ProductName)
                ? $"Microphone {device.DeviceNumber + 1}"
                : device.ProductName).ToList();
        }

        /// <summary>
        /// Ignores out-of-range indices such as -1, and otherwise forwards the device number, not
        /// the index, to the shared setter.
        /// </summary>
        private void HandleSelectionChanged(object? sender, int selectedIndex)
        {
            if (selectedIndex < 0 || selectedIndex >= _devices.Count)
            {
                return;
            }

            int deviceNumber = _devices[selectedIndex].DeviceNumber;
            _setDeviceNumber(deviceNumber);
        }

        /// <summary>
        /// True only for finite values above zero, so 0 also counts as unusable.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0;

        private static SKColor GetSelectorBackgroundColor()
        {
            // Alpha 236 of 255 leaves the panel color slightly see-through.
            byte alpha = 236;
            return StyleManager.GetColor(ColorKey.BackgroundPanel).WithAlpha(alpha);
        }
    }

    /// <summary>
    /// Per-widget state: layout bounds in overlay coordinates, dirty-area bookkeeping, the pending
    /// spawn target and bounds animation, plus the handlers and selector owned by the widget.
    /// </summary>
    private sealed class WidgetEntry(AssistantWidgetPanel assistant)
    {
        public AssistantWidgetPanel Assistant { get; } = assistant;
        /// <summary>
        /// Layout rectangle of the assistant in overlay coordinates. LastVisualBounds is the
        /// inflated rectangle last marked dirty, and it can extend past Bounds when the assistant
        /// reports wider visual bounds.
        /// </summary>
        public RectangleF Bounds;
        public RectangleF LastVisualBounds;
        /// <summary>
        /// Set once EnsureWidgetBounds or AddAssistantFromSource has placed the widget; before
        /// that, Bounds holds no meaningful position.
        /// </summary>
        public bool BoundsInitialized;
        public PointF? InitialRightTop;
        /// <summary>
        /// Right-top corner the widget moves to on the next ResizeWidgetToContent after it spawns
        /// from a source rectangle; that call consumes and clears it.
        /// </summary>
        public PointF? PendingSpawnTargetRightTop;
        public bool PendingSpawnAnimate;
        /// <summary>
        /// Set by an animated CloseAssistant; the entry is removed once the assistant reports
        /// Collapsed with no size animation running.
        /// </summary>
        public bool IsClosing;
        /// <summary>
        /// Bounds animation that UpdateAnimation drives from wall-clock time measured from
        /// BoundsAnimationStartTime.
        /// </summary>
        public bool IsBoundsAnimating;
        public RectangleF BoundsAnimationStart;
        public RectangleF BoundsAnimationTarget;
        public DateTime BoundsAnimationStartTime;
        /// <summary>
        /// Stored so DetachWidget can unsubscribe the exact same delegates.
        /// </summary>
        public Action? LayoutChangedHandler;
        public Action? MinimizeRequestedHandler;
        public MicrophoneSelectorPanel? MicrophoneSelector;
        /// <summary>
        /// Inflated selector rectangle last marked dirty; empty while the selector is hidden.
        /// </summary>
        public RectangleF MicrophoneSelectorLastVisualBounds;
    }

    /// <summary>
    /// Fills its parent with a transparent background. The 0.22 s ease-out-cubic settings are the
    /// panel's own animation overrides.
    /// </summary>
    public DesktopOverlayPanel()
    {
        BackgroundColor = SKColors.Transparent;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        AnimationKey = AnimationKey.PanelShow;
        OverrideDuration = 0.22f;
        OverrideEasing = EasingType.EaseOutCubic;
    }

    public DesktopOverlayPanel(AssistantWidgetPanel assistant)
        : this()
    {
        AddAssistant(assistant);
    }


    public int WidgetCount => _widgets.Count;

    /// <summary>
    /// True while any popup content is visible, including popups in their hide animation; while it
    /// holds, the overlay swallows clicks outside popups.
    /// </summary>
    public bool HasOverlayPopups
    {
        get
        {
            foreach (var popup in _popups)
            {
                if (popup.Content.Visible)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when no widget is hosted.
    /// </summary>
    public AssistantWidgetPanel Assistant => PrimaryWidget.Assistant;

    /// <summary>
    /// Passing the current binding again only re-evaluates selector visibility. A different binding
    /// first has the old handler removed, then gets a new one that re-evaluates visibility on any
    /// property change. Passing null hides every selector, because ShouldShowMicrophoneSelector
    /// needs an active binding.
    /// </summary>
    public void SetExpertModeBinding(BooleanBinding? expertModeBinding)
    {
        if (ReferenceEquals(_expertModeBinding, expertModeBinding))
        {
            UpdateMicrophoneSelectorVisibility();
            return;
        }

        if (_expertModeBinding is not null && _expertModeChangedHandler is not null)
        {
            _expertModeBinding.PropertyChanged -= _expertModeChangedHandler;
        }

        _expertModeBinding = expertModeBinding;
        _expertModeChangedHandler = null;

        if (_expertModeBinding is not null)
        {
            _expertModeChangedHandler = (_, _) => UpdateMicrophoneSelectorVisibility();
            _expertModeBinding.PropertyChanged += _expertModeChangedHandler;
        }

        UpdateMicrophoneSelectorVisibility();
    }

    /// <summary>
    /// Places the primary widget on first access if the overlay already has a size.
    /// </summary>
    public RectangleF WidgetBounds
    {
        get
        {
            var widget = PrimaryWidget;
            EnsureWidgetBounds(widget);
            return widget.Bounds;
        }
    }

    /// <summary>
    /// Throws when no entry here hosts the assistant.
    /// </summary>
    public RectangleF GetWidgetBounds(AssistantWidgetPanel assistant)
    {
        var widget = FindWidget(assistant)
            ?? throw new InvalidOperationException("Assistant widget is not hosted by this overlay.");
        EnsureWidgetBounds(widget);
        return widget.Bounds;
    }

    /// <summary>
    /// Stored for widgets added later; with exactly one widget it also becomes that widget's own
    /// start point. It only affects placement while a widget's bounds are still uninitialized.
    /// </summary>
    public void SetInitialRightTop(PointF rightTop)
    {
        _initialRightTop = rightTop;
        if (_widgets.Count == 1)
        {
            _widgets[0].InitialRightTop = rightTop;
        }
        RequestOverlayLayout(false);
    }

    /// <summary>
    /// Starts the new widget at sourceBounds, marked initialized so EnsureWidgetBounds leaves it
    /// alone, and records where it should land. The move to targetRightTop happens in the next
    /// ResizeWidgetToContent for this widget, animated or not according to animate.
    /// </summary>
    public void AddAssistantFromSource(AssistantWidgetPanel assistant, RectangleF sourceBounds, PointF targetRightTop, bool animate)
    {
        var widget = AddAssistant(assistant);
        widget.Bounds = sourceBounds;
        widget.BoundsInitialized = true;
        // Seeds the dirty rectangle so the first layout pass repaints the starting spot.
        widget.LastVisualBounds = InflateForDirty(GetWidgetVisualBounds(widget, sourceBounds));
        widget.PendingSpawnTargetRightTop = targetRightTop;
        widget.PendingSpawnAnimate = animate;
        assistant.SetMode(AssistantWidgetMode.Expanded, animate);
        BringToFront(widget);
    }

    public void ResizeWidgetToContent(bool preserveRight, bool preserveBottom)
    {
        ResizeWidgetToContent(PrimaryWidget, preserveRight, preserveBottom);
    }

    public void ResizeWidgetToContent(AssistantWidgetPanel assistant, bool preserveRight, bool preserveBottom)
    {
        var widget = FindWidget(assistant);
        if (widget is not null)
        {
            ResizeWidgetToContent(widget, preserveRight, preserveBottom);
        }
    }

    /// <summary>
    /// An animated close of an assistant that is not collapsed only collapses it and flags
    /// IsClosing; HandleAssistantLayoutChanged removes it once the collapse settles. Otherwise the
    /// widget is removed and disposed at once. Assistants not hosted here are ignored.
    /// </summary>
    public void CloseAssistant(AssistantWidgetPanel assistant, bool animate)
    {
        var widget = FindWidget(assistant);
        if (widget is null)
        {
            return;
        }

        if (animate && assistant.Mode != AssistantWidgetMode.Collapsed)
        {
            widget.IsClosing = true;
            assistant.SetMode(AssistantWidgetMode.Collapsed, true);
            return;
        }

        RemoveWidget(widget);
    }

    /// <summary>
    /// Searches from the topmost widget down, skipping closing widgets, and compares against where
    /// each widget is heading, so a widget that is spawning or animating matches its destination.
    /// Example with tolerance 1: a widget heading to (900, 8) matches a request for (900.6, 7.5).
    /// The first match is activated and raised.
    /// </summary>
    public bool TryActivateAssistantAtRightTop(PointF rightTop, float tolerance = 1f)
    {
        for (int index = _widgets.Count - 1; index >= 0; index--)
        {
            var widget = _widgets[index];
            if (widget.IsClosing)
            {
                continue;
            }

            EnsureWidgetBounds(widget);
            var widgetRightTop = GetEffectiveRightTop(widget);
            if (MathF.Abs(widgetRightTop.X - rightTop.X) <= tolerance &&
                MathF.Abs(widgetRightTop.Y - rightTop.Y) <= tolerance)
            {
                widget.Assistant.Activate();
                BringToFront(widget);
                RequestWidgetLayout(widget, false);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True whenever a drag or resize is running; otherwise checks popups, microphone selectors,
    /// resize bands, widget surfaces and the tour overlay in that order. Only the popup test
    /// converts the point with ToGlobal.
    /// </summary>
    public bool ContainsInteractiveSurface(PointF point)
    {
        return _isDragging ||
               _isResizing ||
               FindPopup(ToGlobal(point)) is not null ||
               FindMicrophoneSelector(point) is not null ||
               FindResizeWidget(point, out _) is not null ||
               FindSurfaceWidget(point) is not null ||
               HitTestTourOverlay(point) is not null;
    }

    /// <summary>
    /// Returns null instead of a list while dragging, resizing or showing a tour overlay. Otherwise
    /// lists the inflated visual rectangles of widgets, selectors, visible popups and the tooltip,
    /// computing them fresh where none has been recorded yet.
    /// </summary>
    public IReadOnlyList<RectangleF>? GetVisualRegions()
    {
        if (_isDragging || _isResizing || _tourOverlay is not null)
        {
            return null;
        }

        var regions = new List<RectangleF>();
        foreach (var widget in _widgets)
        {
            AddVisualRegion(regions, widget.LastVisualBounds.IsEmpty ? InflateForDirty(GetWidgetVisualBounds(widget, widget.Bounds)) : widget.LastVisualBounds);
            AddVisualRegion(regions, widget.MicrophoneSelectorLastVisualBounds);
        }

        foreach (var popup in _popups)
        {
            if (popup.Content.Visible)
            {
                AddVisualRegion(regions, GetPopupDirtyBounds(popup));
            }
        }

        if (_tooltip is not null)
        {
            AddVisualRegion(regions, _tooltip.LastVisualBounds.IsEmpty ? InflateForDirty(_tooltip.Presenter.Bounds) : _tooltip.LastVisualBounds);
        }

        return regions;
    }

    /// <summary>
    /// Drops rectangles under 1 px in either dimension, which also filters out the empty rectangles
    /// of hidden selectors.
    /// </summary>
    private static void AddVisualRegion(List<RectangleF> regions, RectangleF bounds)
    {
        if (bounds.Width >= 1f && bounds.Height >= 1f)
        {
            regions.Add(bounds);
        }
    }

    /// <summary>
    /// Disposes any existing tour overlay and inserts the new one at child index 0, beneath widgets
    /// and popups in child order. Handlers are forwarded so it can request redraws, dirty
    /// rectangles, layout and cursor changes, and its layout always spans the whole overlay.
    /// </summary>
    public void SetTourOverlay(Control overlay)
    {
        RemoveTourOverlay();
        _tourOverlay = overlay;
        Children.Insert(0, overlay);
        overlay.SetParent(this);
        overlay.PropagateAnimationHandlers(NeedsRedraw, NeedsAnimation);
        overlay.PropagateDirtyRegionHandler(rect => MarkDirty(rect));
        overlay.PropagateNeedsLayout(RequestTourOverlayLayout);
        // The cursor handler is forwarded only if one is already set at this point.
        if (CursorChanged is not null)
        {
            overlay.PropagateCursorChanged(CursorChanged);
        }

        RequestTourOverlayLayout();
    }

    /// <summary>
    /// Unregisters animations and clears every forwarded handler and the parent before disposing
    /// the overlay, then repaints the whole panel.
    /// </summary>
    public void RemoveTourOverlay()
    {
        if (_tourOverlay is null)
        {
            return;
        }

        var overlay = _tourOverlay;
        _tourOverlay = null;
        AnimationManager.Instance.Unregister(overlay);
        Children.Remove(overlay);
        overlay.PropagateAnimationHandlers(null, null);
        overlay.PropagateDirtyRegionHandler(null);
        overlay.PropagateNeedsLayout(null);
        overlay.PropagateCursorChanged(null);
        overlay.SetParent(null);
        overlay.Dispose();
        MarkDirty();
    }

    /// <summary>
    /// Measures and arranges the tour overlay over the full overlay size; it also runs when the
    /// tour overlay asks for layout.
    /// </summary>
    private void RequestTourOverlayLayout()
    {
        if (_tourOverlay is null)
        {
            return;
        }

        var availableSize = GetOverlaySize();
        _tourOverlay.Measure(availableSize);
        _tourOverlay.Arrange(new RectangleF(0f, 0f, availableSize.Width, availableSize.Height));
    }

    /// <summary>
    /// Converts the point into the tour overlay's local space and returns its deepest hit, or null
    /// when it is absent or hidden.
    /// </summary>
    private Control? HitTestTourOverlay(PointF point)
    {
        var overlay = _tourOverlay;
        if (overlay is null || !overlay.Visible)
        {
            return null;
        }

        return overlay.HitTestDeep(new PointF(point.X - overlay.Bounds.X, point.Y - overlay.Bounds.Y));
    }

    /// <summary>
    /// Keeps the current tooltip entry when the presenter is the same, even under a new id; a
    /// different presenter replaces the entry and disposes the old presenter. Bumping Version
    /// cancels any pending animated hide. The dirty area covers both the old and the new position,
    /// and the clamped top-left is returned.
    /// </summary>
    public PointF ShowOverlayTooltip(Guid id, TooltipPresenter presenter, PointF requestedPosition)
    {
        var previousBounds = _tooltip?.LastVisualBounds ?? RectangleF.Empty;
        if (_tooltip is not null && !ReferenceEquals(_tooltip.Presenter, presenter))
        {
            DetachTooltip(_tooltip, disposePresenter: true);
            _tooltip = null;
        }

        if (_tooltip is null)
        {
            _tooltip = new TooltipEntry(id, presenter);
            AttachTooltip(_tooltip);
        }

        if (_tooltip.Id != id)
        {
            _tooltip.Id = id;
        }

        _tooltip.RequestedPosition = requestedPosition;
        _tooltip.Version++;
        presenter.Visible = true;
        presenter.ContainingPopupId = id;

        var bounds = ArrangeTooltip(_tooltip);
        MarkDirty(Union(previousBounds, _tooltip.LastVisualBounds));
        NeedsAnimation?.Invoke();
        return bounds.Location;
    }

    /// <summary>
    /// Ignores ids that do not own the current tooltip. An animated hide captures the bumped
    /// Version and removes the tooltip only if the entry is still current with that version when
    /// the animation ends, so a show in between keeps it alive.
    /// </summary>
    public bool HideOverlayTooltip(Guid id, bool animate)
    {
        if (_tooltip is null || _tooltip.Id != id)
        {
            return false;
        }

        var tooltip = _tooltip;
        int version = ++tooltip.Version;
        MarkDirty(tooltip.LastVisualBounds);
        if (!animate)
        {
            RemoveTooltip(tooltip, disposePresenter: true);
            return true;
        }

        tooltip.Presenter.StartHideAnimation(() =>
        {
            if (ReferenceEquals(_tooltip, tooltip) && tooltip.Version == version)
            {
                RemoveTooltip(tooltip, disposePresenter: true);
            }
        });
        NeedsAnimation?.Invoke();
        return true;
    }

    /// <summary>
    /// Reuses the entry with the same id when the content matches; different content for that id
    /// disposes the old content without calling its OnClosed. New entries are appended and
    /// attached. Showing clears IsClosing and bumps Version, which invalidates a pending hide
    /// callback. The show animation runs only for new content or a popup that was closing, and only
    /// for Panel content. Returns the clamped top-left.
    /// </summary>
    public PointF ShowOverlayPopup(Guid id, Control content, PointF requestedPosition, SizeF desiredSize, Action? onClosed)
    {
        var popup = FindPopup(id);
        var previousBounds = popup?.LastVisualBounds ?? RectangleF.Empty;
        bool contentChanged = popup is null || !ReferenceEquals(popup.Content, content);
        bool wasClosing = popup?.IsClosing == true;
        if (popup is not null && !ReferenceEquals(popup.Content, content))
        {
            RemovePopup(popup, disposeContent: true, notifyClosed: false);
            popup = null;
        }

        popup ??= new PopupEntry(id, content);
        if (!_popups.Contains(popup))
        {
            _popups.Add(popup);
            AttachPopup(popup);
        }

        popup.Id = id;
        popup.RequestedPosition = requestedPosition;
        popup.DesiredSize = desiredSize;
        popup.OnClosed = onClosed;
        popup.IsClosing = false;
        popup.Version++;
        content.Visible = true;
        content.ContainingPopupId = id;
        // Moves the popup to the top of both the popup list and Children.
        BringPopupToFront(popup);
        var bounds = ArrangePopup(popup);
        MarkDirty(Union(previousBounds, popup.LastVisualBounds));
        if ((contentChanged || wasClosing) && content is Panel panelContent)
        {
            panelContent.StartShowAnimation();
        }
        NeedsAnimation?.Invoke();
        return bounds.Location;
    }

    /// <summary>
    /// Unknown ids return false. A popup already closing is finished at once on a non-animated
    /// hide, otherwise left to the animation it already runs. Non-Panel content cannot animate and
    /// is removed right away. The delayed removal checks that the same entry is still registered
    /// under the id and that Version has not moved on.
    /// </summary>
    public bool HideOverlayPopup(Guid id, bool animate)
    {
        var popup = FindPopup(id);
        if (popup is null)
        {
            return false;
        }

        if (popup.IsClosing)
        {
            if (!animate)
            {
                RemovePopup(popup, disposeContent: true, notifyClosed: true);
            }
            return true;
        }

        int version = ++popup.Version;
        popup.IsClosing = true;
        // Calls the Control helpers that clear mouse-over, focus and mouse capture for the popup
        // content before it closes.
        ClearPopupInputState(popup);
        MarkDirty(popup.LastVisualBounds);
        if (!animate || popup.Content is not Panel panelContent)
        {
            RemovePopup(popup, disposeContent: true, notifyClosed: true);
            return true;
        }

        panelContent.StartHideAnimation(() =>
        {
            if (FindPopup(id) is PopupEntry activePopup && ReferenceEquals(activePopup, popup) && popup.Version == version)
            {
                RemovePopup(popup, disposeContent: true, notifyClosed: true);
            }
        });
        NeedsAnimation?.Invoke();
        return true;
    }

    /// <summary>
    /// Iterates over a copy because HideOverlayPopup removes entries. With animate, popups already
    /// closing are skipped so their animation is not restarted; without it every popup is hidden,
    /// which also finishes closing ones. Returns false only when no popup content is visible.
    /// </summary>
    public bool DismissOverlayPopups(bool animate)
    {
        if (!HasOverlayPopups)
        {
            return false;
        }

        foreach (var popup in _popups.ToArray())
        {
            if (!animate || !popup.IsClosing)
            {
                HideOverlayPopup(popup.Id, animate);
            }
        }

        return true;
    }

    /// <summary>
    /// A point inside a visible popup that is not closing leaves everything open and returns false;
    /// a point anywhere else dismisses all popups and resets the cursor.
    /// </summary>
    public bool TryDismissOverlayPopupsAt(PointF localPoint, bool animate)
    {
        if (!HasOverlayPopups)
        {
            return false;
        }

        var globalPoint = ToGlobal(localPoint);
        if (FindPopup(globalPoint) is not null)
        {
            return false;
        }

        DismissOverlayPopups(animate);
        CursorChanged?.Invoke(CursorType.Arrow);
        return true;
    }

    /// <summary>
    /// Takes all positive finite available space, falling back to FixedWidth or FixedHeight, then
    /// 1. Each widget is placed if needed and measured at its current size, and the tooltip is
    /// measured without limits.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        DesiredSize = new SizeF(
            IsFinite(availableSize.Width) ? availableSize.Width : FixedWidth ?? 1f,
            IsFinite(availableSize.Height) ? availableSize.Height : FixedHeight ?? 1f);
        _tourOverlay?.Measure(DesiredSize);

        foreach (var widget in _widgets)
        {
            EnsureWidgetBounds(widget);
            widget.Assistant.Measure(widget.Bounds.Size);
            MeasureMicrophoneSelector(widget);
        }

        foreach (var popup in _popups)
        {
            MeasurePopup(popup);
        }

        if (_tooltip is not null)
        {
            _tooltip.Presenter.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        }
    }

    /// <summary>
    /// Lays each child out at its own stored rectangle instead of dividing finalRect. Widgets go
    /// through the lenient offscreen clamp on every pass, so when the overlay shrinks they are
    /// pulled back until at least 48 px stay visible. Popups and the tooltip are clamped again
    /// against the new size.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        Bounds = finalRect;
        _tourOverlay?.Arrange(new RectangleF(0f, 0f, Bounds.Width, Bounds.Height));
        foreach (var widget in _widgets)
        {
            EnsureWidgetBounds(widget);
            widget.Bounds = ClampWidgetBounds(widget.Bounds, true);
            // Measured again at the clamped size right before arranging, since Measure used the
            // size from before the clamp.
            widget.Assistant.Measure(widget.Bounds.Size);
            widget.Assistant.Arrange(widget.Bounds);
            // Marks the union of old and new visual rectangles only when they differ.
            var visualBounds = InflateForDirty(GetWidgetVisualBounds(widget, widget.Bounds));
            if (!widget.LastVisualBounds.Equals(visualBounds))
            {
                MarkDirty(Union(widget.LastVisualBounds, visualBounds));
            }
            widget.LastVisualBounds = visualBounds;
            ArrangeMicrophoneSelector(widget);
        }

        foreach (var popup in _popups)
        {
            ArrangePopup(popup);
        }

        if (_tooltip is not null)
        {
            ArrangeTooltip(_tooltip);
        }
    }

    /// <summary>
    /// Advances bounds animations by wall-clock time since each one started, not by summing
    /// deltaTime. Example: with a 0.22 s duration and 0.11 s elapsed, progress is 0.5 before
    /// easing. On the frame progress reaches 1 the bounds snap to the target and the animation
    /// stops. Returns true while the base or any widget is still animating.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        bool baseRunning = base.UpdateAnimation(deltaTime);
        bool isRunning = false;
        bool changed = false;
        // Floored at 1 ms so the progress division never divides by zero.
        float duration = MathF.Max(0.001f, GetEffectiveDuration());
        foreach (var widget in _widgets)
        {
            if (!widget.IsBoundsAnimating)
            {
                continue;
            }

            float elapsed = (float)(DateTime.Now - widget.BoundsAnimationStartTime).TotalSeconds;
            float progress = Math.Clamp(elapsed / duration, 0f, 1f);
            float easedProgress = Helpers.ApplyEasing(progress, GetEffectiveEasing());
            var previousBounds = widget.Bounds;
            widget.Bounds = Lerp(widget.BoundsAnimationStart, widget.BoundsAnimationTarget, easedProgress);
            // Dirties both the previous and the current frame's visual rectangles.
            MarkDirty(Union(InflateForDirty(GetWidgetVisualBounds(widget, previousBounds)), InflateForDirty(GetWidgetVisualBounds(widget, widget.Bounds))));
            changed = true;

            if (progress < 1f)
            {
                isRunning = true;
                continue;
            }

            widget.Bounds = widget.BoundsAnimationTarget;
            widget.IsBoundsAnimating = false;
        }

        // Layout is requested once per frame, and only when some widget moved, so Arrange
        // positions the assistant at its new bounds.
        if (changed)
        {
            NeedsLayout?.Invoke();
        }

        return baseRunning || isRunning;
    }

    /// <summary>
    /// Paints back to front: tour overlay, then widgets in list order each followed by its
    /// selector, then popups, and the tooltip last. With a finite, non-empty canvas clip, items
    /// whose recorded visual rectangle misses the clip are skipped; an infinite or empty clip draws
    /// everything.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        if (!Visible)
        {
            return;
        }

        var clipBounds = canvas.LocalClipBounds;
        bool hasFiniteClipBounds = IsFiniteCoordinate(clipBounds.Left) &&
            IsFiniteCoordinate(clipBounds.Top) &&
            IsFiniteCoordinate(clipBounds.Right) &&
            IsFiniteCoordinate(clipBounds.Bottom) &&
            !clipBounds.IsEmpty;

        var tourOverlay = _tourOverlay;
        if (tourOverlay is not null && tourOverlay.Visible)
        {
            canvas.Save();
            canvas.Translate(tourOverlay.Bounds.X, tourOverlay.Bounds.Y);
            tourOverlay.Draw(canvas);
            canvas.Restore();
        }

        foreach (var widget in _widgets)
        {
            if (!widget.Assistant.Visible)
            {
                continue;
            }

            // Computes the rectangle when none has been recorded yet.
            var widgetVisualBounds = widget.LastVisualBounds.IsEmpty ? InflateForDirty(GetWidgetVisualBounds(widget, widget.Bounds)) : widget.LastVisualBounds;
            if (!hasFiniteClipBounds || Intersects(clipBounds, widgetVisualBounds))
            {
                canvas.Save();
                canvas.Translate(widget.Assistant.Bounds.X, widget.Assistant.Bounds.Y);
                widget.Assistant.Draw(canvas);
                canvas.Restore();
            }

            // The selector is drawn only when both the visibility rule and its own Visible flag
            // allow it.
            if (ShouldShowMicrophoneSelector(widget) &&
                widget.MicrophoneSelector is { Visible: true } selector)
            {
                var selectorVisualBounds = widget.MicrophoneSelectorLastVisualBounds.IsEmpty ? InflateForDirty(selector.Bounds) : widget.MicrophoneSelectorLastVisualBounds;
                if (!hasFiniteClipBounds || Intersects(clipBounds, selectorVisualBounds))
                {
                    canvas.Save();
                    canvas.Translate(selector.Bounds.X, selector.Bounds.Y);
                    selector.Draw(canvas);
                    canvas.Restore();
                }
            }
        }

        foreach (var popup in _popups)
        {
            if (!popup.Content.Visible)
            {
                continue;
            }

            var popupVisualBounds = popup.LastVisualBounds.IsEmpty ? InflateForDirty(popup.Content.Bounds) : popup.LastVisualBounds;
            if (hasFiniteClipBounds && !Intersects(clipBounds, popupVisualBounds))
            {
                continue;
            }

            canvas.Save();
            canvas.Translate(popup.Content.Bounds.X, popup.Content.Bounds.Y);
            popup.Content.Draw(canvas);
            canvas.Restore();
        }

        if (_tooltip is not null && _tooltip.Presenter.Visible)
        {
            var tooltipVisualBounds = _tooltip.LastVisualBounds.IsEmpty ? InflateForDirty(_tooltip.Presenter.Bounds) : _tooltip.LastVisualBounds;
            if (!hasFiniteClipBounds || Intersects(clipBounds, tooltipVisualBounds))
            {
                canvas.Save();
                canvas.Translate(_tooltip.Presenter.Bounds.X, _tooltip.Presenter.Bounds.Y);
                _tooltip.Presenter.Draw(canvas);
                canvas.Restore();
            }
        }

        // Cleared only after every layer has been painted.
        IsDirty = false;
    }

    /// <summary>
    /// The order decides which layer gets input: popups first; while any popup is visible, every
    /// point outside popups resolves to the overlay itself so its mouse handlers can dismiss them;
    /// then selectors, resize bands and widget surfaces; the tour overlay only gets points over no
    /// widget. Drag surfaces and the minimal prompt input also resolve to the overlay so
    /// OnMouseDown can start a gesture.
    /// </summary>
    protected override Control? HitTest(PointF localPoint)
    {
        if (!Visible || localPoint.X < 0 || localPoint.Y < 0 || localPoint.X >= Bounds.Width || localPoint.Y >= Bounds.Height)
        {
            return null;
        }

        var popup = FindPopup(localPoint);
        if (popup is not null)
        {
            var popupPoint = ToPopupPoint(popup, localPoint);
            // Falls back to the popup content when no deeper control is hit, so clicks inside a
            // popup never reach widgets underneath.
            return popup.Content.HitTestDeep(popupPoint) ?? popup.Content;
        }

        if (HasOverlayPopups)
        {
            return this;
        }

        var microphoneSelector = FindMicrophoneSelector(localPoint);
        if (microphoneSelector?.MicrophoneSelector is not null)
        {
            var microphonePoint = ToMicrophoneSelectorPoint(microphoneSelector, localPoint);
            return microphoneSelector.MicrophoneSelector.HitTestDeep(microphonePoint) ?? microphoneSelector.MicrophoneSelector;
        }

        if (FindResizeWidget(localPoint, out _) is not null)
        {
            return this;
        }

        var widget = FindSurfaceWidget(localPoint);
        if (widget is null)
        {
            return HitTestTourOverlay(localPoint);
        }

        var assistantPoint = ToAssistantPoint(widget, localPoint);
        if (widget.Assistant.IsDragSurface(assistantPoint) || widget.Assistant.IsMinimalPromptInputSurface(assistantPoint))
        {
            return this;
        }

        // Remaining widget points go to the assistant's own interactive controls.
        return widget.Assistant.HitInteractive(assistantPoint);
    }

    protected override bool HandlesMouseDown => true;
    protected override bool HandlesMouseMove => true;
    protected override bool HandlesMouseUp => true;
    protected override bool HandlesMouseWheel => true;

    /// <summary>
    /// Only the left button acts. With popups open, a press inside one raises it and a press
    /// outside dismisses them all without animation; either way the event is consumed. Otherwise
    /// the first match among resize band, minimal prompt input (deferred drag) and drag surface
    /// wins; each raises its widget, records the start state and captures the mouse. A press
    /// anywhere else is left unhandled.
    /// </summary>
    protected override void OnMouseDown(MouseEvent e)
    {
        if (e.Button != MouseButton.Left)
        {
            return;
        }

        var globalPoint = ToGlobal(e.Location);
        if (HasOverlayPopups)
        {
            if (FindPopup(globalPoint) is PopupEntry popup)
            {
                BringPopupToFront(popup);
            }
            else
            {
                DismissOverlayPopups(false);
                CursorChanged?.Invoke(CursorType.Arrow);
            }

            e.Handled = true;
            return;
        }

        var resizeWidget = FindResizeWidget(globalPoint, out var resizeHit);
        if (resizeWidget is not null)
        {
            BringToFront(resizeWidget);
            _activeInteractionWidget = resizeWidget;
            _isResizing = true;
            _activeResizeHit = resizeHit;
            _resizeStartPointer = globalPoint;
            _resizeStartBounds = resizeWidget.Bounds;
            CaptureMouse();
            UpdateCursor(resizeHit);
            e.Handled = true;
            return;
        }

        var deferredPromptDragWidget = FindDeferredPromptDragWidget(globalPoint);
        if (deferredPromptDragWidget is not null)
        {
            BringToFront(deferredPromptDragWidget);
            _activeInteractionWidget = deferredPromptDragWidget;
            _isDeferredPromptDrag = true;
            _deferredDragStartPointer = globalPoint;
            _lastPointer = globalPoint;
            CaptureMouse();
            CursorChanged?.Invoke(CursorType.Pointer);
            e.Handled = true;
            return;
        }

        var dragWidget = FindDragWidget(globalPoint);
        if (dragWidget is null)
        {
            return;
        }

        BringToFront(dragWidget);
        _activeInteractionWidget = dragWidget;
        _isDragging = true;
        _lastPointer = globalPoint;
        CaptureMouse();
        CursorChanged?.Invoke(CursorType.Grabbing);
        e.Handled = true;
    }

    /// <summary>
    /// While popups are open only the cursor outside them is reset. An active resize or drag
    /// updates the widget and cursor, and a deferred prompt drag becomes a real drag once the
    /// pointer moves DeferredDragThreshold px: moving 3 px right and 3 px down gives 18 against 16.
    /// With no gesture active, the cursor shows what lies under the pointer.
    /// </summary>
    protected override void OnMouseMove(MouseEvent e)
    {
        var globalPoint = ToGlobal(e.Location);
        if (HasOverlayPopups)
        {
            if (FindPopup(globalPoint) is null)
            {
                CursorChanged?.Invoke(CursorType.Arrow);
            }

            return;
        }

        if (_isResizing && _activeInteractionWidget is not null)
        {
            ResizeWidget(_activeInteractionWidget, globalPoint);
            UpdateCursor(_activeResizeHit);
            e.Handled = true;
            return;
        }

        if (_isDeferredPromptDrag && _activeInteractionWidget is not null)
        {
            if (DistanceSquared(globalPoint, _deferredDragStartPointer) >= DeferredDragThreshold * DeferredDragThreshold)
            {
                _isDeferredPromptDrag = false;
                _isDragging = true;
                // The first DragWidget call measures from _lastPointer, which was set at press
                // time, so the distance covered while crossing the threshold is applied at once.
                DragWidget(_activeInteractionWidget, globalPoint);
                CursorChanged?.Invoke(CursorType.Grabbing);
            }
            else
            {
                CursorChanged?.Invoke(CursorType.Pointer);
            }
            e.Handled = true;
            return;
        }

        if (_isDragging && _activeInteractionWidget is not null)
        {
            DragWidget(_activeInteractionWidget, globalPoint);
            CursorChanged?.Invoke(CursorType.Grabbing);
            e.Handled = true;
            return;
        }

        var hoverResizeWidget = FindResizeWidget(globalPoint, out var hoverHit);
        if (hoverResizeWidget is not null)
        {
            _hoverResizeHit = hoverHit;
            UpdateCursor(hoverHit);
            return;
        }

        // Resets to the arrow once after leaving a resize band, before the drag-surface check
        // picks the final cursor.
        if (_hoverResizeHit != ResizeHit.None)
        {
            _hoverResizeHit = ResizeHit.None;
            CursorChanged?.Invoke(CursorType.Arrow);
        }

        if (FindDragWidget(globalPoint) is not null || FindDeferredPromptDragWidget(globalPoint) is not null)
        {
            CursorChanged?.Invoke(CursorType.Pointer);
        }
        else
        {
            CursorChanged?.Invoke(CursorType.Arrow);
        }
    }

    /// <summary>
    /// A deferred prompt drag that never crossed the threshold counts as a click and activates the
    /// assistant. A drag or resize just ends and releases capture. While popups are open the
    /// release is consumed and nothing else happens.
    /// </summary>
    protected override void OnMouseUp(MouseEvent e)
    {
        if (e.Button != MouseButton.Left)
        {
            return;
        }

        if (HasOverlayPopups)
        {
            e.Handled = true;
            return;
        }

        if (_isDeferredPromptDrag && _activeInteractionWidget is not null)
        {
            var widget = _activeInteractionWidget;
            _isDeferredPromptDrag = false;
            _activeInteractionWidget = null;
            ReleaseMouse();
            CursorChanged?.Invoke(CursorType.Arrow);
            widget.Assistant.Activate();
            e.Handled = true;
            return;
        }

        if (_isDragging || _isResizing)
        {
            _isDragging = false;
            _isResizing = false;
            _activeInteractionWidget = null;
            _activeResizeHit = ResizeHit.None;
            ReleaseMouse();
            CursorChanged?.Invoke(CursorType.Arrow);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Ignored during any gesture. Over an open popup the wheel is marked handled; otherwise the
    /// widget under the pointer may scroll its conversation, and the event counts as handled only
    /// if it did.
    /// </summary>
    protected override void OnMouseWheel(MouseEvent e)
    {
        if (_isDragging || _isResizing || _isDeferredPromptDrag)
        {
            return;
        }

        var globalPoint = ToGlobal(e.Location);
        if (HasOverlayPopups)
        {
            if (FindPopup(globalPoint) is not null)
            {
                e.Handled = true;
            }
            return;
        }

        var widget = FindSurfaceWidget(globalPoint);
        if (widget is null)
        {
            return;
        }

        var assistantPoint = ToAssistantPoint(widget, globalPoint);
        if (widget.Assistant.TryScrollConversation(assistantPoint, e.Delta))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the overlay resets the hover cursor unless a gesture holds the mouse captured.
    /// </summary>
    protected override void OnMouseLeave(MouseEvent e)
    {
        if (_isDragging || _isResizing || _isDeferredPromptDrag)
        {
            return;
        }

        _hoverResizeHit = ResizeHit.None;
        CursorChanged?.Invoke(CursorType.Arrow);
    }

    /// <summary>
    /// Escape closes all popups at once and consumes the key only when at least one was visible;
    /// every other case goes to the base.
    /// </summary>
    public override bool TryHandleAmbientKeyDown(KeyEvent e)
    {
        if (e.Key == ControlKey.Escape && DismissOverlayPopups(animate: false))
        {
            e.Handled = true;
            return true;
        }

        return base.TryHandleAmbientKeyDown(e);
    }

    /// <summary>
    /// Tears down in layers: tour overlay, expert-mode subscription, popups (disposed, OnClosed not
    /// invoked), tooltip, then widget event subscriptions, before the base dispose. Here the widget
    /// assistants are only unsubscribed, not disposed.
    /// </summary>
    public override void Dispose()
    {
        RemoveTourOverlay();
        if (_expertModeBinding is not null && _expertModeChangedHandler is not null)
        {
            _expertModeBinding.PropertyChanged -= _expertModeChangedHandler;
        }
        _expertModeBinding = null;
        _expertModeChangedHandler = null;

        foreach (var popup in _popups.ToArray())
        {
            RemovePopup(popup, disposeContent: true, notifyClosed: false);
        }
        _popups.Clear();
        if (_tooltip is not null)
        {
            DetachTooltip(_tooltip, disposePresenter: true);
            _tooltip = null;
        }
        foreach (var widget in _widgets.ToArray())
        {
            DetachWidget(widget);
        }
        _widgets.Clear();
        base.Dispose();
    }

    /// <summary>
    /// Creates the entry with the overlay's default right-top, subscribes to layout changes and
    /// minimize requests, gives the new assistant the shared microphone device, and adds the
    /// assistant and its selector as children. A minimize request closes the widget with animation.
    /// Bounds stay uninitialized until EnsureWidgetBounds runs.
    /// </summary>
    private WidgetEntry AddAssistant(AssistantWidgetPanel assistant)
    {
        var widget = new WidgetEntry(assistant)
        {
            InitialRightTop = _initialRightTop
        };
        widget.LayoutChangedHandler = () => HandleAssistantLayoutChanged(widget);
        widget.MinimizeRequestedHandler = () => CloseAssistant(assistant, animate: true);
        assistant.LayoutChanged += widget.LayoutChangedHandler;
        assistant.MinimizeRequested += widget.MinimizeRequestedHandler;
        assistant.MicrophoneService.SetDevice(s_globalMicrophoneDeviceNumber);
        widget.MicrophoneSelector = new MicrophoneSelectorPanel(
            getDeviceNumber: () => s_globalMicrophoneDeviceNumber,
            setDeviceNumber: SetGlobalMicrophoneDevice)
        {
            Visible = ShouldShowMicrophoneSelector(widget)
        };
        _widgets.Add(widget);
        AddChild(assistant);
        AddChild(widget.MicrophoneSelector);
        RequestOverlayLayout(false);
        return widget;
    }

    /// <summary>
    /// Index 0 of the z-ordered list; BringToFront moves raised entries to the end, so raising
    /// widgets changes which one is primary.
    /// </summary>
    private WidgetEntry PrimaryWidget => _widgets.Count > 0
        ? _widgets[0]
        : throw new InvalidOperationException("Assistant overlay does not contain any widgets.");

    /// <summary>
    /// Late events from a removed entry are ignored. A closing widget whose collapse has fully
    /// settled is removed here; any other layout change refits the widget to its content while
    /// keeping its right and bottom edges.
    /// </summary>
    private void HandleAssistantLayoutChanged(WidgetEntry widget)
    {
        if (!_widgets.Contains(widget))
        {
            return;
        }

        if (widget.IsClosing && widget.Assistant.Mode == AssistantWidgetMode.Collapsed && !widget.Assistant.IsSizeAnimating)
        {
            RemoveWidget(widget);
            return;
        }

        ResizeWidgetToContent(widget, preserveRight: true, preserveBottom: true);
    }

    /// <summary>
    /// Measures the assistant without limits and takes at least the mode's minimum size. For a
    /// pending spawn the widget keeps its current right edge and top with the new size, then either
    /// animates or jumps to the clamped target; the target is consumed either way. Otherwise the
    /// preserved edges fix the anchor: with preserveRight, a widget spanning x 500 to 900 that now
    /// needs 300 px becomes 600 to 900.
    /// </summary>
    private void ResizeWidgetToContent(WidgetEntry widget, bool preserveRight, bool preserveBottom)
    {
        EnsureWidgetBounds(widget);
        var previousBounds = widget.Bounds;
        var measuredSize = MeasureAssistantContent(widget);
        float width = MathF.Max(MinWidgetWidthForMode(widget), measuredSize.Width);
        float height = MathF.Max(MinWidgetHeightForMode(widget), measuredSize.Height);
        if (widget.PendingSpawnTargetRightTop is PointF target)
        {
            // The spawn start rectangle is not clamped, so the animation begins exactly where the
            // source left off.
            var widgetBounds = new RectangleF(previousBounds.Right - width, previousBounds.Top, width, height);
            var targetBounds = new RectangleF(target.X - width, target.Y, width, height);
            widget.PendingSpawnTargetRightTop = null;
            widget.Bounds = widgetBounds;
            targetBounds = ClampWidgetBounds(targetBounds, true);
            if (widget.PendingSpawnAnimate)
            {
                StartBoundsAnimation(widget, widgetBounds, targetBounds);
            }
            else
            {
                widget.Bounds = targetBounds;
                RequestWidgetLayout(widget, liveInteraction: false, previousBounds: previousBounds);
            }
            widget.PendingSpawnAnimate = false;
            return;
        }

        float x = preserveRight ? previousBounds.Right - width : previousBounds.X;
        float y = preserveBottom ? previousBounds.Bottom - height : previousBounds.Y;
        widget.Bounds = ClampWidgetBounds(new RectangleF(x, y, width, height), true);
        RequestWidgetLayout(widget, liveInteraction: false, previousBounds: previousBounds);
    }

    /// <summary>
    /// Runs once per widget, and only after the overlay has a positive size. The start right-top is
    /// the widget's own, else the overlay default, else 8 px in from the top-right corner; the
    /// strict clamp then keeps the widget fully inside the margins when it fits.
    /// </summary>
    private void EnsureWidgetBounds(WidgetEntry widget)
    {
        if (widget.BoundsInitialized || Bounds.Width <= 0f || Bounds.Height <= 0f)
        {
            return;
        }

        var measuredSize = MeasureAssistantContent(widget);
        float width = MathF.Max(MinWidgetWidthForMode(widget), measuredSize.Width);
        float height = MathF.Max(MinWidgetHeightForMode(widget), measuredSize.Height);
        var rightTop = widget.InitialRightTop ?? _initialRightTop ?? new PointF(Bounds.Width - DefaultMargin, DefaultMargin);
        widget.Bounds = ClampWidgetBounds(new RectangleF(rightTop.X - width, rightTop.Y, width, height), false);
        widget.BoundsInitialized = true;
    }

    /// <summary>
    /// Asks for the size without limits and replaces zero, negative, NaN or infinite dimensions
    /// with the mode minimum.
    /// </summary>
    private SizeF MeasureAssistantContent(WidgetEntry widget)
    {
        widget.Assistant.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        var size = widget.Assistant.DesiredSize;
        if (size.Width <= 0f || float.IsNaN(size.Width) || float.IsInfinity(size.Width))
        {
            size.Width = MinWidgetWidthForMode(widget);
        }

        if (size.Height <= 0f || float.IsNaN(size.Height) || float.IsInfinity(size.Height))
        {
            size.Height = MinWidgetHeightForMode(widget);
        }

        return size;
    }

    /// <summary>
    /// A collapsed widget cannot be smaller than its latest desired size or the assistant's
    /// minimum; other modes use 320 x 34 or the assistant's larger minimum. DesiredSize comes from
    /// the most recent Measure, so the collapsed result follows the last measurement.
    /// </summary>
    private SizeF MinWidgetSizeForMode(WidgetEntry widget)
    {
        var assistantMinimumSize = widget.Assistant.GetMinimumResizeSize();
        if (widget.Assistant.Mode == AssistantWidgetMode.Collapsed)
        {
            return new SizeF(
                MathF.Max(widget.Assistant.DesiredSize.Width, assistantMinimumSize.Width),
                MathF.Max(widget.Assistant.DesiredSize.Height, assistantMinimumSize.Height));
        }

        return new SizeF(
            MathF.Max(MinWidgetWidth, assistantMinimumSize.Width),
            MathF.Max(MinWidgetHeight, assistantMinimumSize.Height));
    }

    private float MinWidgetWidthForMode(WidgetEntry widget) => MinWidgetSizeForMode(widget).Width;
    private float MinWidgetHeightForMode(WidgetEntry widget) => MinWidgetSizeForMode(widget).Height;

    /// <summary>
    /// Moves by the delta since the previous pointer position, ignores moves of 0.01 px or less,
    /// and clamps with the lenient offscreen rule.
    /// </summary>
    private void DragWidget(WidgetEntry widget, PointF point)
    {
        float deltaX = point.X - _lastPointer.X;
        float deltaY = point.Y - _lastPointer.Y;
        _lastPointer = point;

        if (MathF.Abs(deltaX) <= 0.01f && MathF.Abs(deltaY) <= 0.01f)
        {
            return;
        }

        var previousBounds = widget.Bounds;
        widget.Bounds = ClampWidgetBounds(new RectangleF(widget.Bounds.X + deltaX, widget.Bounds.Y + deltaY, widget.Bounds.Width, widget.Bounds.Height), true);
        RequestWidgetLayout(widget, liveInteraction: true, previousBounds: previousBounds);
    }

    /// <summary>
    /// Rebuilds the rectangle from the press-time bounds plus the total pointer delta, moving only
    /// the edges named by the active hit. When the result is too small, the dragged side is pushed
    /// back: dragging only the left edge of a 100..500 widget 350 px right gives width 50, so with
    /// a 320 minimum left becomes 180. Otherwise right is extended from left.
    /// </summary>
    private void ResizeWidget(WidgetEntry widget, PointF point)
    {
        float deltaX = point.X - _resizeStartPointer.X;
        float deltaY = point.Y - _resizeStartPointer.Y;
        float left = _resizeStartBounds.Left;
        float top = _resizeStartBounds.Top;
        float right = _resizeStartBounds.Right;
        float bottom = _resizeStartBounds.Bottom;

        if ((_activeResizeHit & ResizeHit.Left) != 0)
        {
            left += deltaX;
        }

        if ((_activeResizeHit & ResizeHit.Right) != 0)
        {
            right += deltaX;
        }

        if ((_activeResizeHit & ResizeHit.Top) != 0)
        {
            top += deltaY;
        }

        if ((_activeResizeHit & ResizeHit.Bottom) != 0)
        {
            bottom += deltaY;
        }

        var minimumSize = MinWidgetSizeForMode(widget);
        float minWidth = minimumSize.Width;
        float minHeight = minimumSize.Height;
        if (right - left < minWidth)
        {
            if ((_activeResizeHit & ResizeHit.Left) != 0 && (_activeResizeHit & ResizeHit.Right) == 0)
            {
                left = right - minWidth;
            }
            else
            {
                right = left + minWidth;
            }
        }

        if (bottom - top < minHeight)
        {
            if ((_activeResizeHit & ResizeHit.Top) != 0 && (_activeResizeHit & ResizeHit.Bottom) == 0)
            {
                top = bottom - minHeight;
            }
            else
            {
                bottom = top + minHeight;
            }
        }

        var previousBounds = widget.Bounds;
        widget.Bounds = ClampWidgetBounds(RectangleF.FromLTRB(left, top, right, bottom), true);
        RequestWidgetLayout(widget, liveInteraction: true, previousBounds: previousBounds);
    }

    /// <summary>
    /// With allowOffscreen, at least 48 px of the widget stay inside the overlay on each axis;
    /// without it the widget keeps DefaultMargin from every edge, or sits at the margin when it is
    /// too big. Example: on a 1000 px wide overlay a 400 px widget may take x from -352 to 952
    /// leniently, or 8 to 592 strictly. An overlay with no size returns bounds unchanged.
    /// </summary>
    private RectangleF ClampWidgetBounds(RectangleF bounds, bool allowOffscreen)
    {
        if (Bounds.Width <= 0f || Bounds.Height <= 0f)
        {
            return bounds;
        }

        float visibleSize = allowOffscreen ? 48f : bounds.Width;
        float minX = allowOffscreen ? -bounds.Width + visibleSize : DefaultMargin;
        float minY = allowOffscreen ? -bounds.Height + visibleSize : DefaultMargin;
        // Despite the name, this and maxBottom are the largest allowed X and Y, not edges.
        float maxRight = allowOffscreen ? Bounds.Width - visibleSize : MathF.Max(DefaultMargin, Bounds.Width - bounds.Width - DefaultMargin);
        float maxBottom = allowOffscreen ? Bounds.Height - visibleSize : MathF.Max(DefaultMargin, Bounds.Height - bounds.Height - DefaultMargin);
        float x = Math.Clamp(bounds.X, minX, maxRight);
        float y = Math.Clamp(bounds.Y, minY, maxBottom);
        return new RectangleF(x, y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Adds the content as a child and routes its dirty and layout requests back through this
    /// entry; a dirty request repaints the whole popup rectangle rather than the rectangle it
    /// passes. Cursor and asset-drag handlers are forwarded only if already set.
    /// </summary>
    private void AttachPopup(PopupEntry popup)
    {
        AddChild(popup.Content);
        popup.Content.PropagateDirtyRegionHandler(_ => MarkDirty(GetPopupDirtyBounds(popup)));
        popup.Content.PropagateNeedsLayout(() => RequestPopupLayout(popup));

        if (CursorChanged is not null)
        {
            popup.Content.PropagateCursorChanged(CursorChanged);
        }

        if (AssetDragStarted is not null)
        {
            popup.Content.PropagateAssetDragStarted(AssetDragStarted);
        }
    }

    /// <summary>
    /// Reverses AttachPopup and also clears animation registration, input state, the popup id and
    /// the parent, disposing the content only on request.
    /// </summary>
    private void DetachPopup(PopupEntry popup, bool disposeContent)
    {
        AnimationManager.Instance.Unregister(popup.Content);
        ClearPopupInputState(popup);
        Children.Remove(popup.Content);
        popup.Content.PropagateAnimationHandlers(null, null);
        popup.Content.PropagateDirtyRegionHandler(null);
        popup.Content.PropagateNeedsLayout(null);
        popup.Content.PropagateCursorChanged(null);
        popup.Content.PropagateAssetDragStarted(null);
        popup.Content.ContainingPopupId = null;
        popup.Content.SetParent(null);
        if (disposeContent)
        {
            popup.Content.Dispose();
        }
    }

    private static void ClearPopupInputState(PopupEntry popup)
    {
        Control.ClearMouseOverIfRoot(popup.Content);
        Control.ClearFocusIfRoot(popup.Content);
        Control.ClearMouseCaptureIfRoot(popup.Content);
    }

    /// <summary>
    /// Takes the repaint area first, removes the entry, invokes OnClosed when asked, then repaints
    /// the old area and requests layout.
    /// </summary>
    private void RemovePopup(PopupEntry popup, bool disposeContent, bool notifyClosed)
    {
        var previousBounds = GetPopupDirtyBounds(popup);
        DetachPopup(popup, disposeContent);
        _popups.Remove(popup);
        if (notifyClosed)
        {
            popup.OnClosed?.Invoke();
        }
        MarkDirty(previousBounds);
        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Ignores layout requests from content whose entry is gone.
    /// </summary>
    private void RequestPopupLayout(PopupEntry popup)
    {
        if (!_popups.Contains(popup))
        {
            return;
        }

        ArrangePopup(popup);
    }

    /// <summary>
    /// Measures, clamps the requested rectangle into the overlay, arranges the content there and
    /// marks the union of old and new inflated rectangles when they differ. Returns the clamped
    /// rectangle.
    /// </summary>
    private RectangleF ArrangePopup(PopupEntry popup)
    {
        var previousBounds = popup.LastVisualBounds;
        var desiredSize = MeasurePopup(popup);
        var requestedBounds = new RectangleF(popup.RequestedPosition, desiredSize);
        var bounds = ClampPopupBounds(popup, requestedBounds);
        popup.Bounds = bounds;
        popup.Content.Arrange(bounds);
        popup.LastVisualBounds = InflateForDirty(bounds);
        if (!previousBounds.Equals(popup.LastVisualBounds))
        {
            MarkDirty(Union(previousBounds, popup.LastVisualBounds));
        }

        return bounds;
    }

    /// <summary>
    /// Width is the larger of requested and content width, or the content width when no width was
    /// requested. Height follows the content for dropdown popups, else the larger of requested and
    /// content height. Invalid results fall back to the request or 1, and both are capped by
    /// GetPopupAvailableSize.
    /// </summary>
    private SizeF MeasurePopup(PopupEntry popup)
    {
        var availableSize = GetPopupAvailableSize(popup);
        popup.Content.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        var contentSize = popup.Content.DesiredSize;
        bool fillsPopupHeight = popup.Content.PopupType == PopupType.Dropdown || popup.Content is DropDownPanel;
        float width = popup.DesiredSize.Width > 0f
            ? MathF.Max(popup.DesiredSize.Width, contentSize.Width)
            : contentSize.Width;
        float height = fillsPopupHeight
            ? contentSize.Height
            : popup.DesiredSize.Height > 0f
            ? MathF.Max(popup.DesiredSize.Height, contentSize.Height)
            : contentSize.Height;

        if (!IsFinite(width))
        {
            width = popup.DesiredSize.Width > 0f ? popup.DesiredSize.Width : 1f;
        }

        if (!IsFinite(height) || height <= 0f)
        {
            height = popup.DesiredSize.Height > 0f ? popup.DesiredSize.Height : 1f;
        }

        if (IsFinite(availableSize.Width))
        {
            width = MathF.Min(width, availableSize.Width);
        }

        if (IsFinite(availableSize.Height))
        {
            height = MathF.Min(height, availableSize.Height);
        }

        // A DropDownPanel becomes scrollable only when its content is more than 0.5 px taller than
        // the available height; otherwise its scroll offset is reset to the top.
        if (popup.Content is DropDownPanel dropDownPanel)
        {
            dropDownPanel.IsScrollable = IsFinite(availableSize.Height) && contentSize.Height > availableSize.Height + 0.5f;
            if (!dropDownPanel.IsScrollable)
            {
                dropDownPanel.VerticalScrollOffset = 0f;
            }
        }

        return new SizeF(width, height);
    }

    /// <summary>
    /// Keeps the popup DefaultMargin inside the overlay and pins it to the margin when it is bigger
    /// than the room.
    /// </summary>
    private RectangleF ClampPopupBounds(PopupEntry popup, RectangleF bounds)
    {
        var overlaySize = GetOverlaySize();
        if (overlaySize.Width <= 0f || overlaySize.Height <= 0f)
        {
            return bounds;
        }

        float maxX = MathF.Max(DefaultMargin, overlaySize.Width - bounds.Width - DefaultMargin);
        float maxY = MathF.Max(DefaultMargin, overlaySize.Height - bounds.Height - DefaultMargin);
        // A dropdown that already fits between the top and bottom margins keeps its requested Y;
        // all other popups are clamped vertically.
        float y = popup.Content.PopupType == PopupType.Dropdown &&
            bounds.Y >= DefaultMargin &&
            bounds.Bottom <= overlaySize.Height - DefaultMargin
            ? bounds.Y
            : Math.Clamp(bounds.Y, DefaultMargin, maxY);
        float x = Math.Clamp(bounds.X, DefaultMargin, maxX);
        return new RectangleF(x, y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Non-dropdown popups get the overlay minus margins. A dropdown gets the room below its
    /// requested Y unless that is under 96 px: on an 800 px overlay at Y 750 the room is 42, so it
    /// gets 784 instead and ClampPopupBounds moves it up.
    /// </summary>
    private SizeF GetPopupAvailableSize(PopupEntry popup)
    {
        var overlaySize = GetOverlaySize();
        if (overlaySize.Width <= 0f || overlaySize.Height <= 0f)
        {
            return new SizeF(float.PositiveInfinity, float.PositiveInfinity);
        }

        float width = MathF.Max(1f, overlaySize.Width - (DefaultMargin * 2f));
        if (popup.Content.PopupType != PopupType.Dropdown)
        {
            return new SizeF(width, MathF.Max(1f, overlaySize.Height - (DefaultMargin * 2f)));
        }

        float availableHeight = MathF.Max(1f, overlaySize.Height - DefaultMargin - popup.RequestedPosition.Y);
        float height = availableHeight >= MinDropDownVisibleHeight
            ? availableHeight
            : MathF.Max(1f, overlaySize.Height - (DefaultMargin * 2f));
        return new SizeF(width, height);
    }

    /// <summary>
    /// Newest entry first; closing entries are still found by id.
    /// </summary>
    private PopupEntry? FindPopup(Guid id)
    {
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            if (_popups[i].Id == id)
            {
                return _popups[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Topmost first, skipping closing or hidden popups, tested against the clamped Bounds in
    /// overlay coordinates.
    /// </summary>
    private PopupEntry? FindPopup(PointF point)
    {
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            var popup = _popups[i];
            if (!popup.IsClosing && popup.Content.Visible && popup.Bounds.Contains(point))
            {
                return popup;
            }
        }

        return null;
    }

    /// <summary>
    /// Raises the entry in the popup list and in Children only where it is already present, so
    /// nothing new is added.
    /// </summary>
    private void BringPopupToFront(PopupEntry popup)
    {
        if (_popups.Remove(popup))
        {
            _popups.Add(popup);
        }

        if (Children.Remove(popup.Content))
        {
            Children.Add(popup.Content);
        }

        MarkDirty(GetPopupDirtyBounds(popup));
    }

    /// <summary>
    /// Prefers the recorded inflated rectangle and otherwise inflates the content's current bounds.
    /// </summary>
    private RectangleF GetPopupDirtyBounds(PopupEntry popup)
    {
        if (!popup.LastVisualBounds.IsEmpty)
        {
            return popup.LastVisualBounds;
        }

        return InflateForDirty(popup.Content.Bounds);
    }

    /// <summary>
    /// Overlay coordinates to popup-content coordinates.
    /// </summary>
    private static PointF ToPopupPoint(PopupEntry popup, PointF point)
    {
        return new PointF(point.X - popup.Content.Bounds.X, point.Y - popup.Content.Bounds.Y);
    }

    /// <summary>
    /// Adds the presenter only once, then wires handlers; unlike AttachPopup it also forwards
    /// redraw and animation requests, and its dirty requests repaint the last recorded rectangle.
    /// </summary>
    private void AttachTooltip(TooltipEntry tooltip)
    {
        if (!Children.Contains(tooltip.Presenter))
        {
            Children.Add(tooltip.Presenter);
        }
        tooltip.Presenter.SetParent(this);
        tooltip.Presenter.PropagateAnimationHandlers(NeedsRedraw, NeedsAnimation);
        tooltip.Presenter.PropagateDirtyRegionHandler(_ => MarkDirty(tooltip.LastVisualBounds));
        tooltip.Presenter.PropagateNeedsLayout(() => RequestTooltipLayout(tooltip));

        if (CursorChanged is not null)
        {
            tooltip.Presenter.PropagateCursorChanged(CursorChanged);
        }

        if (AssetDragStarted is not null)
        {
            tooltip.Presenter.PropagateAssetDragStarted(AssetDragStarted);
        }
    }

    /// <summary>
    /// Reverses AttachTooltip and optionally disposes the presenter; _tooltip itself is left
    /// unchanged.
    /// </summary>
    private void DetachTooltip(TooltipEntry tooltip, bool disposePresenter)
    {
        AnimationManager.Instance.Unregister(tooltip.Presenter);
        Children.Remove(tooltip.Presenter);
        tooltip.Presenter.PropagateAnimationHandlers(null, null);
        tooltip.Presenter.PropagateDirtyRegionHandler(null);
        tooltip.Presenter.PropagateNeedsLayout(null);
        tooltip.Presenter.PropagateCursorChanged(null);
        tooltip.Presenter.PropagateAssetDragStarted(null);
        tooltip.Presenter.ContainingPopupId = null;
        tooltip.Presenter.SetParent(null);
        if (disposePresenter)
        {
            tooltip.Presenter.Dispose();
        }
    }

    /// <summary>
    /// Clears _tooltip only if it still points at this entry, then repaints where the tooltip was.
    /// </summary>
    private void RemoveTooltip(TooltipEntry tooltip, bool disposePresenter)
    {
        var previousBounds = tooltip.LastVisualBounds;
        DetachTooltip(tooltip, disposePresenter);

        if (ReferenceEquals(_tooltip, tooltip))
        {
            _tooltip = null;
        }

        MarkDirty(previousBounds);
    }

    /// <summary>
    /// Ignores layout requests from a tooltip that has already been replaced.
    /// </summary>
    private void RequestTooltipLayout(TooltipEntry tooltip)
    {
        if (!ReferenceEquals(_tooltip, tooltip))
        {
            return;
        }

        ArrangeTooltip(tooltip);
    }

    /// <summary>
    /// Measures without limits, uses 1 x 1 when either dimension is not a positive finite number,
    /// clamps fully inside the overlay, updates the anchor, arranges, and marks old plus new
    /// rectangles when they differ.
    /// </summary>
    private RectangleF ArrangeTooltip(TooltipEntry tooltip)
    {
        tooltip.Presenter.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        var desiredSize = tooltip.Presenter.DesiredSize;
        if (!IsFinite(desiredSize.Width) || !IsFinite(desiredSize.Height))
        {
            desiredSize = new SizeF(1f, 1f);
        }

        var previousBounds = tooltip.LastVisualBounds;
        var requestedBounds = new RectangleF(tooltip.RequestedPosition, desiredSize);
        var appliedBounds = ClampTooltipBounds(requestedBounds);
        // Runs on the clamped rectangle because the anchor depends on how far the clamp moved the
        // tooltip.
        ApplyTooltipAnchorPoint(tooltip, appliedBounds);
        tooltip.Bounds = appliedBounds;
        tooltip.Presenter.Arrange(appliedBounds);
        tooltip.LastVisualBounds = InflateForDirty(appliedBounds);
        if (!previousBounds.Equals(tooltip.LastVisualBounds))
        {
            MarkDirty(Union(previousBounds, tooltip.LastVisualBounds));
        }

        return appliedBounds;
    }

    /// <summary>
    /// No margin here: the tooltip is kept within 0 and the overlay size, and pinned to 0 when it
    /// is larger than the overlay.
    /// </summary>
    private RectangleF ClampTooltipBounds(RectangleF bounds)
    {
        var overlaySize = GetOverlaySize();
        if (overlaySize.Width <= 0f || overlaySize.Height <= 0f)
        {
            return bounds;
        }

        float maxX = MathF.Max(0f, overlaySize.Width - bounds.Width);
        float maxY = MathF.Max(0f, overlaySize.Height - bounds.Height);
        return new RectangleF(
            Math.Clamp(bounds.X, 0f, maxX),
            Math.Clamp(bounds.Y, 0f, maxY),
            bounds.Width,
            bounds.Height);
    }

    /// <summary>
    /// Falls back to FixedWidth and FixedHeight, then 1, before the first arrange.
    /// </summary>
    private SizeF GetOverlaySize()
    {
        float width = Bounds.Width > 0f ? Bounds.Width : FixedWidth ?? 1f;
        float height = Bounds.Height > 0f ? Bounds.Height : FixedHeight ?? 1f;
        return new SizeF(width, height);
    }

    /// <summary>
    /// For presenters that keep their requested anchor, the anchor is the tooltip size plus the
    /// shift the clamp applied. Example: a 200 px wide tooltip requested at x 900 and clamped to
    /// 800 gets anchor x 200 + 900 - 800 = 300. It is sent again only after moving more than 0.5
    /// px; for other presenters any earlier anchor is cleared once.
    /// </summary>
    private void ApplyTooltipAnchorPoint(TooltipEntry tooltip, RectangleF appliedBounds)
    {
        if (!tooltip.Presenter.PreserveRequestedAnchorWithinPopup)
        {
            if (tooltip.HasAnchorPoint)
            {
                tooltip.HasAnchorPoint = false;
                tooltip.LastAnchorPoint = PointF.Empty;
                tooltip.Presenter.ClearPanelAnchorPoint();
            }
            return;
        }

        var anchorPoint = new PointF(
            appliedBounds.Width + tooltip.RequestedPosition.X - appliedBounds.X,
            appliedBounds.Height + tooltip.RequestedPosition.Y - appliedBounds.Y);
        if (tooltip.HasAnchorPoint && PointsClose(tooltip.LastAnchorPoint, anchorPoint))
        {
            return;
        }

        tooltip.LastAnchorPoint = anchorPoint;
        tooltip.HasAnchorPoint = true;
        tooltip.Presenter.SetPanelAnchorPoint(anchorPoint);
    }

    /// <summary>
    /// Checks from the topmost widget down and returns the first one with any hit, along with its
    /// edges.
    /// </summary>
    private WidgetEntry? FindResizeWidget(PointF point, out ResizeHit hit)
    {
        for (int index = _widgets.Count - 1; index >= 0; index--)
        {
            var widget = _widgets[index];
            EnsureWidgetBounds(widget);
            hit = GetResizeHit(widget, point);
            if (hit != ResizeHit.None)
            {
                return widget;
            }
        }

        hit = ResizeHit.None;
        return null;
    }

    /// <summary>
    /// Topmost widget whose bounds contain the point and whose assistant reports a visible surface
    /// there.
    /// </summary>
    private WidgetEntry? FindSurfaceWidget(PointF point)
    {
        for (int index = _widgets.Count - 1; index >= 0; index--)
        {
            var widget = _widgets[index];
            EnsureWidgetBounds(widget);
            if (ContainsAssistantSurface(widget, point))
            {
                return widget;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the topmost widget under the point counts; a drag surface on a widget below it is
    /// ignored.
    /// </summary>
    private WidgetEntry? FindDragWidget(PointF point)
    {
        var widget = FindSurfaceWidget(point);
        if (widget is null)
        {
            return null;
        }

        return widget.Assistant.IsDragSurface(ToAssistantPoint(widget, point)) ? widget : null;
    }

    /// <summary>
    /// Same rule for the minimal prompt input, which starts a deferred drag instead of an immediate
    /// one.
    /// </summary>
    private WidgetEntry? FindDeferredPromptDragWidget(PointF point)
    {
        var widget = FindSurfaceWidget(point);
        if (widget is null)
        {
            return null;
        }

        return widget.Assistant.IsMinimalPromptInputSurface(ToAssistantPoint(widget, point)) ? widget : null;
    }

    /// <summary>
    /// The bounds test runs first, so the assistant is only asked about points inside it.
    /// </summary>
    private bool ContainsAssistantSurface(WidgetEntry widget, PointF point)
    {
        if (!widget.Bounds.Contains(point))
        {
            return false;
        }

        return widget.Assistant.ContainsVisibleSurface(ToAssistantPoint(widget, point));
    }

    /// <summary>
    /// Overlay coordinates to assistant-local coordinates.
    /// </summary>
    private PointF ToAssistantPoint(WidgetEntry widget, PointF point)
    {
        return new PointF(point.X - widget.Bounds.X, point.Y - widget.Bounds.Y);
    }

    /// <summary>
    /// Where the widget is heading: the pending spawn target first, then a running animation's
    /// target, then the current bounds.
    /// </summary>
    private static PointF GetEffectiveRightTop(WidgetEntry widget)
    {
        if (widget.PendingSpawnTargetRightTop is PointF target)
        {
            return target;
        }

        var bounds = widget.IsBoundsAnimating ? widget.BoundsAnimationTarget : widget.Bounds;
        return new PointF(bounds.Right, bounds.Top);
    }

    /// <summary>
    /// Collapsed or empty widgets have no resize bands. The outer rectangle is the assistant's
    /// resize hit area offset by the widget position, and the edge rectangle is that minus padding.
    /// Each band runs from 8 px outside the edge, or the outer bound if that is further out, to 4
    /// px inside, within the band span on the other axis. Example: edge left 100 and outer left 96
    /// give a left band from 92 to 104. Corner points set two flags.
    /// </summary>
    private ResizeHit GetResizeHit(WidgetEntry widget, PointF point)
    {
        if (widget.Assistant.Mode == AssistantWidgetMode.Collapsed || widget.Bounds.IsEmpty)
        {
            return ResizeHit.None;
        }

        RectangleF outerBounds = GetResizeOuterBounds(widget);
        RectangleF edgeBounds = GetResizeEdgeBounds(widget, outerBounds);
        if (edgeBounds.Width <= 0f || edgeBounds.Height <= 0f)
        {
            return ResizeHit.None;
        }

        float hitLeft = MathF.Min(edgeBounds.Left - ResizeOutsideHitThickness, outerBounds.Left);
        float hitTop = MathF.Min(edgeBounds.Top - ResizeOutsideHitThickness, outerBounds.Top);
        float hitRight = MathF.Max(edgeBounds.Right + ResizeOutsideHitThickness, outerBounds.Right);
        float hitBottom = MathF.Max(edgeBounds.Bottom + ResizeOutsideHitThickness, outerBounds.Bottom);
        bool inCompatibleX = point.X >= hitLeft && point.X <= hitRight;
        bool inCompatibleY = point.Y >= hitTop && point.Y <= hitBottom;
        bool inLeft = inCompatibleY && point.X >= hitLeft && point.X <= edgeBounds.Left + ResizeInsideHitThickness;
        bool inRight = inCompatibleY && point.X >= edgeBounds.Right - ResizeInsideHitThickness && point.X <= hitRight;
        bool inTop = inCompatibleX && point.Y >= hitTop && point.Y <= edgeBounds.Top + ResizeInsideHitThickness;
        bool inBottom = inCompatibleX && point.Y >= edgeBounds.Bottom - ResizeInsideHitThickness && point.Y <= hitBottom;

        ResizeHit hit = ResizeHit.None;
        if (inLeft) hit |= ResizeHit.Left;
        if (inRight) hit |= ResizeHit.Right;
        if (inTop) hit |= ResizeHit.Top;
        if (inBottom) hit |= ResizeHit.Bottom;
        return hit;
    }

    /// <summary>
    /// GetResizeHitBounds is in assistant-local coordinates, so it is offset by the widget's
    /// top-left.
    /// </summary>
    private RectangleF GetResizeOuterBounds(WidgetEntry widget)
    {
        var resizeHitBounds = widget.Assistant.GetResizeHitBounds();
        return RectangleF.FromLTRB(
            widget.Bounds.Left + resizeHitBounds.Left,
            widget.Bounds.Top + resizeHitBounds.Top,
            widget.Bounds.Left + resizeHitBounds.Right,
            widget.Bounds.Top + resizeHitBounds.Bottom);
    }

    /// <summary>
    /// Right and bottom are floored at left and top, so heavy padding yields a zero-size edge
    /// rectangle, which GetResizeHit treats as no hit.
    /// </summary>
    private RectangleF GetResizeEdgeBounds(WidgetEntry widget, RectangleF outerBounds)
    {
        var resizeHitPadding = widget.Assistant.GetResizeHitPadding();
        return RectangleF.FromLTRB(
            outerBounds.Left + resizeHitPadding.Left,
            outerBounds.Top + resizeHitPadding.Top,
            Math.Max(outerBounds.Left + resizeHitPadding.Left, outerBounds.Right - resizeHitPadding.Right),
            Math.Max(outerBounds.Top + resizeHitPadding.Top, outerBounds.Bottom - resizeHitPadding.Bottom));
    }

    /// <summary>
    /// Records both endpoints and the wall-clock start, registers the panel for animation frames
    /// and marks the start area dirty; UpdateAnimation takes over from there.
    /// </summary>
    private void StartBoundsAnimation(WidgetEntry widget, RectangleF start, RectangleF target)
    {
        widget.BoundsAnimationStart = start;
        widget.BoundsAnimationTarget = target;
        widget.BoundsAnimationStartTime = DateTime.Now;
        widget.IsBoundsAnimating = true;
        AnimationManager.Register(this);
        RequestWidgetLayout(widget, liveInteraction: true, previousBounds: start);
    }

    /// <summary>
    /// Raises the widget in the list and in Children together with its selector, so the selector
    /// stays above its own widget.
    /// </summary>
    private void BringToFront(WidgetEntry widget)
    {
        if (_widgets.Remove(widget))
        {
            _widgets.Add(widget);
        }

        if (Children.Remove(widget.Assistant))
        {
            Children.Add(widget.Assistant);
        }

        if (widget.MicrophoneSelector is not null && Children.Remove(widget.MicrophoneSelector))
        {
            Children.Add(widget.MicrophoneSelector);
        }

        MarkDirty(GetWidgetDirtyBounds(widget));
    }

    private WidgetEntry? FindWidget(AssistantWidgetPanel assistant)
    {
        foreach (var widget in _widgets)
        {
            if (ReferenceEquals(widget.Assistant, assistant))
            {
                return widget;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the repaint area first, unsubscribes, removes and disposes the assistant and its
    /// selector, and drops the entry as the active gesture target if it was one.
    /// </summary>
    private void RemoveWidget(WidgetEntry widget)
    {
        var previousBounds = GetWidgetDirtyBounds(widget);
        DetachWidget(widget);
        _widgets.Remove(widget);
        Children.Remove(widget.Assistant);
        if (widget.MicrophoneSelector is not null)
        {
            Children.Remove(widget.MicrophoneSelector);
            widget.MicrophoneSelector.Dispose();
            widget.MicrophoneSelector = null;
        }
        widget.Assistant.Dispose();
        if (ReferenceEquals(_activeInteractionWidget, widget))
        {
            _activeInteractionWidget = null;
        }
        MarkDirty(previousBounds);
        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Unsubscribes the stored delegates and clears them so a second call does nothing.
    /// </summary>
    private void DetachWidget(WidgetEntry widget)
    {
        if (widget.LayoutChangedHandler is not null)
        {
            widget.Assistant.LayoutChanged -= widget.LayoutChangedHandler;
        }
        if (widget.MinimizeRequestedHandler is not null)
        {
            widget.Assistant.MinimizeRequested -= widget.MinimizeRequestedHandler;
        }
        widget.LayoutChangedHandler = null;
        widget.MinimizeRequestedHandler = null;
    }

    /// <summary>
    /// A selector shows only with an active expert-mode binding, for a widget in Expanded mode that
    /// is not closing.
    /// </summary>
    private bool ShouldShowMicrophoneSelector(WidgetEntry widget)
    {
        return _expertModeBinding?.Active == true &&
               !widget.IsClosing &&
               widget.Assistant.Mode == AssistantWidgetMode.Expanded;
    }

    /// <summary>
    /// Stores the device in the shared static, pushes it to each hosted assistant whose service
    /// differs, and refreshes every selector here so they all show the same choice. Assistants in
    /// other overlay instances receive it only when they are added.
    /// </summary>
    private void SetGlobalMicrophoneDevice(int deviceNumber)
    {
        s_globalMicrophoneDeviceNumber = deviceNumber;
        foreach (var widget in _widgets)
        {
            if (widget.Assistant.MicrophoneService.DeviceNumber != deviceNumber)
            {
                widget.Assistant.MicrophoneService.SetDevice(deviceNumber);
            }

            widget.MicrophoneSelector?.RefreshSelection();
        }
    }

    /// <summary>
    /// Repaints and toggles only selectors whose visibility changed, enumerating devices again for
    /// newly shown ones, then requests a full overlay layout.
    /// </summary>
    private void UpdateMicrophoneSelectorVisibility()
    {
        foreach (var widget in _widgets)
        {
            var selector = widget.MicrophoneSelector;
            if (selector is null)
            {
                continue;
            }

            bool visible = ShouldShowMicrophoneSelector(widget);
            if (selector.Visible != visible)
            {
                MarkDirty(widget.MicrophoneSelectorLastVisualBounds);
                selector.Visible = visible;
                if (visible)
                {
                    selector.RefreshSelection();
                }
            }
        }

        RequestOverlayLayout(false);
    }

    /// <summary>
    /// Keeps Visible in line with the rule on every measure; a visible selector is sized to the
    /// widget width.
    /// </summary>
    private void MeasureMicrophoneSelector(WidgetEntry widget)
    {
        var selector = widget.MicrophoneSelector;
        if (selector is null)
        {
            return;
        }

        selector.Visible = ShouldShowMicrophoneSelector(widget);
        if (!selector.Visible)
        {
            selector.Measure(SizeF.Empty);
            return;
        }

        selector.FixedWidth = MathF.Max(1f, widget.Bounds.Width);
        selector.Measure(new SizeF(widget.Bounds.Width, float.PositiveInfinity));
    }

    /// <summary>
    /// A hidden selector repaints its old area and clears its recorded rectangle. A visible one
    /// sits 6 px below the widget, widened and shifted by its shadow padding so its body lines up
    /// with the widget edges.
    /// </summary>
    private void ArrangeMicrophoneSelector(WidgetEntry widget)
    {
        var selector = widget.MicrophoneSelector;
        if (selector is null)
        {
            return;
        }

        var previousBounds = widget.MicrophoneSelectorLastVisualBounds;
        selector.Visible = ShouldShowMicrophoneSelector(widget);
        if (!selector.Visible)
        {
            if (!previousBounds.IsEmpty)
            {
                MarkDirty(previousBounds);
            }
            widget.MicrophoneSelectorLastVisualBounds = RectangleF.Empty;
            return;
        }

        selector.FixedWidth = MathF.Max(1f, widget.Bounds.Width);
        selector.Measure(new SizeF(widget.Bounds.Width, float.PositiveInfinity));
        // Falls back to 34 px when measurement gives no height.
        float height = selector.DesiredSize.Height > 0f ? selector.DesiredSize.Height : MinWidgetHeight;
        var shadowPadding = selector.GetShadowPadding();
        var rawSelectorBounds = new RectangleF(
            widget.Bounds.X - shadowPadding.Left,
            widget.Bounds.Bottom + MicrophoneSelectorGap - shadowPadding.Top,
            widget.Bounds.Width + shadowPadding.Left + shadowPadding.Right,
            height);
        var selectorBounds = ClampMicrophoneSelectorBounds(rawSelectorBounds);
        selector.Arrange(selectorBounds);
        widget.MicrophoneSelectorLastVisualBounds = InflateForDirty(selectorBounds);
        if (!previousBounds.Equals(widget.MicrophoneSelectorLastVisualBounds))
        {
            MarkDirty(Union(previousBounds, widget.MicrophoneSelectorLastVisualBounds));
        }
    }

    /// <summary>
    /// Clamps only horizontally, keeping at least 48 px, or the whole width if it is narrower, on
    /// screen; Y is left as given. Example: 400 px wide on a 1000 px overlay allows x from -352 to
    /// 952.
    /// </summary>
    private RectangleF ClampMicrophoneSelectorBounds(RectangleF bounds)
    {
        var overlaySize = GetOverlaySize();
        if (overlaySize.Width <= 0f || overlaySize.Height <= 0f)
        {
            return bounds;
        }

        float visibleWidth = MathF.Min(48f, MathF.Max(1f, bounds.Width));
        float minX = -bounds.Width + visibleWidth;
        float maxX = overlaySize.Width - visibleWidth;
        return new RectangleF(Math.Clamp(bounds.X, minX, maxX), bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Topmost first, testing only the selector body without its shadow.
    /// </summary>
    private WidgetEntry? FindMicrophoneSelector(PointF point)
    {
        for (int index = _widgets.Count - 1; index >= 0; index--)
        {
            var widget = _widgets[index];
            var selector = widget.MicrophoneSelector;
            if (selector is not null && selector.Visible && selector.ContainsBodyPoint(point))
            {
                return widget;
            }
        }

        return null;
    }

    /// <summary>
    /// Without a selector the point comes back unchanged.
    /// </summary>
    private static PointF ToMicrophoneSelectorPoint(WidgetEntry widget, PointF point)
    {
        if (widget.MicrophoneSelector is not null)
        {
            return new PointF(
                point.X - widget.MicrophoneSelector.Bounds.X,
                point.Y - widget.MicrophoneSelector.Bounds.Y);
        }

        return point;
    }

    /// <summary>
    /// Maps the eight named edges and corners to resize cursors; any other combination, such as
    /// Left and Right together on a very narrow band, shows the arrow.
    /// </summary>
    private void UpdateCursor(ResizeHit hit)
    {
        CursorChanged?.Invoke(hit switch
        {
            ResizeHit.Left or ResizeHit.Right => CursorType.ResizeHorizontal,
            ResizeHit.Top or ResizeHit.Bottom => CursorType.ResizeVertical,
            ResizeHit.TopLeft or ResizeHit.BottomRight => CursorType.ResizeDiagonalNwSe,
            ResizeHit.TopRight or ResizeHit.BottomLeft => CursorType.ResizeDiagonalNeSw,
            _ => CursorType.Arrow,
        });
    }

    /// <summary>
    /// Requests layout and dirties every widget, popup and the tooltip; liveInteraction also
    /// requests animation frames.
    /// </summary>
    private void RequestOverlayLayout(bool liveInteraction)
    {
        if (liveInteraction)
        {
            NeedsAnimation?.Invoke();
        }

        NeedsLayout?.Invoke();
        foreach (var widget in _widgets)
        {
            MarkDirty(GetWidgetDirtyBounds(widget));
        }
        foreach (var popup in _popups)
        {
            MarkDirty(GetPopupDirtyBounds(popup));
        }
        if (_tooltip is not null)
        {
            MarkDirty(_tooltip.LastVisualBounds);
        }
    }

    /// <summary>
    /// Dirties the widget's old and new visual rectangles together with its selector's last
    /// rectangle; without previousBounds, the recorded dirty bounds stand in as the old area.
    /// </summary>
    private void RequestWidgetLayout(WidgetEntry widget, bool liveInteraction, RectangleF? previousBounds = null)
    {
        if (liveInteraction)
        {
            NeedsAnimation?.Invoke();
        }

        var dirtyBounds = previousBounds is { } bounds
            ? InflateForDirty(GetWidgetVisualBounds(widget, bounds))
            : GetWidgetDirtyBounds(widget);
        var currentVisualBounds = InflateForDirty(GetWidgetVisualBounds(widget, widget.Bounds));
        MarkDirty(Union(dirtyBounds, currentVisualBounds));
        if (!widget.MicrophoneSelectorLastVisualBounds.IsEmpty)
        {
            MarkDirty(widget.MicrophoneSelectorLastVisualBounds);
        }

        NeedsLayout?.Invoke();
    }

    /// <summary>
    /// Union of the widget's recorded (or freshly computed) visual rectangle and its selector's,
    /// covering everything the widget paints.
    /// </summary>
    private RectangleF GetWidgetDirtyBounds(WidgetEntry widget)
    {
        var dirtyBounds = RectangleF.Empty;

        if (!widget.LastVisualBounds.IsEmpty)
        {
            dirtyBounds = Union(dirtyBounds, widget.LastVisualBounds);
        }
        else
        {
            dirtyBounds = Union(dirtyBounds, InflateForDirty(GetWidgetVisualBounds(widget, widget.Bounds)));
        }

        if (!widget.MicrophoneSelectorLastVisualBounds.IsEmpty)
        {
            dirtyBounds = Union(dirtyBounds, widget.MicrophoneSelectorLastVisualBounds);
        }

        return dirtyBounds;
    }

    /// <summary>
    /// Offsets the assistant's local visual rectangle by the given bounds, so the same shape can be
    /// placed at old and new positions; an empty or degenerate local rectangle means the layout
    /// bounds themselves.
    /// </summary>
    private static RectangleF GetWidgetVisualBounds(WidgetEntry widget, RectangleF bounds)
    {
        var localVisualBounds = widget.Assistant.GetVisualDirtyBounds();
        if (localVisualBounds.IsEmpty || localVisualBounds.Width <= 0f || localVisualBounds.Height <= 0f)
        {
            return bounds;
        }

        return new RectangleF(
            bounds.X + localVisualBounds.X,
            bounds.Y + localVisualBounds.Y,
            localVisualBounds.Width,
            localVisualBounds.Height);
    }

    /// <summary>
    /// Interpolates position and size one component at a time.
    /// </summary>
    private static RectangleF Lerp(RectangleF from, RectangleF to, float t)
    {
        return new RectangleF(
            Helpers.Lerp(from.X, to.X, t),
            Helpers.Lerp(from.Y, to.Y, t),
            Helpers.Lerp(from.Width, to.Width, t),
            Helpers.Lerp(from.Height, to.Height, t));
    }

    /// <summary>
    /// Empty rectangles are skipped instead of merged, because RectangleF.Union with an empty
    /// rectangle at the origin would stretch the result to include the origin.
    /// </summary>
    private static RectangleF Union(RectangleF a, RectangleF b)
    {
        if (a.IsEmpty)
        {
            return b;
        }

        if (b.IsEmpty)
        {
            return a;
        }

        return RectangleF.Union(a, b);
    }

    /// <summary>
    /// Grows a non-empty rectangle by 4 px on each side: (10, 10, 100, 50) becomes (6, 6, 108, 58).
    /// An empty rectangle stays empty, so it still means nothing has been recorded.
    /// </summary>
    private static RectangleF InflateForDirty(RectangleF rect)
    {
        if (rect.IsEmpty)
        {
            return rect;
        }

        rect.Inflate(DirtyPadding, DirtyPadding);
        return rect;
    }

    /// <summary>
    /// Strict comparisons, so rectangles that only share an edge do not count as intersecting.
    /// </summary>
    private static bool Intersects(SKRect a, RectangleF b)
    {
        return a.Left < b.Right &&
               a.Right > b.Left &&
               a.Top < b.Bottom &&
               a.Bottom > b.Top;
    }

    /// <summary>
    /// Unlike IsFinite, this accepts zero and negative values, since clip coordinates can be
    /// either.
    /// </summary>
    private static bool IsFiniteCoordinate(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// True only for finite values above zero; zero and negative sizes are treated like NaN.
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0;

    /// <summary>
    /// Within half a pixel on both axes.
    /// </summary>
    private static bool PointsClose(PointF a, PointF b)
    {
        return MathF.Abs(a.X - b.X) <= 0.5f && MathF.Abs(a.Y - b.Y) <= 0.5f;
    }

    private static float DistanceSquared(PointF a, PointF b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        return (dx * dx) + (dy * dy);
    }
}
