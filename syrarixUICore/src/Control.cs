/*
 * Provides the base for every drawable control: layout bounds, dirty-region reporting, tooltip,
 * flyout and drop-down popups, keyboard focus and pointer routing. Host callbacks such as
 * NeedsRedraw, NeedsRedrawRect and NeedsLayout are pushed down the tree by the Propagate methods
 * and again whenever InsertChild attaches a child. Focus, mouse capture, hover, the pending click
 * target and the wheel latch are static, so one set of them is shared by all control trees. The
 * Process methods first drop disposed controls from that static state. They then pick a target by
 * capture or hit test and push the event into each control's Subject up the Parent chain until one
 * marks it Handled. Popup show and hide requests bubble the same way through PopupRequested and
 * PopupHideRequested, and UpdateAnimation, driven through AnimationManager, times the tooltip's
 * show delay and its basic-to-extended countdown.
 */
using SkiaSharp;
using System.Reactive.Subjects; // For Subject
using syrarix.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace syrarix.UI.Core;

/// <summary>
/// Base class for all custom controls.
/// Event routing: input events are exposed as subjects and bubble up the parent chain.
/// </summary>
public abstract partial class Control : IAnimatable, IDisposable
{
    // Animation-related state is kept on the instance so each tooltip,
    // popup, and tap has its own timeline and cannot affect other controls.
    protected DateTime? _hoverStartTime;
    /// <summary>
    /// Set only while a basic stage with a progress countdown is showing; UpdateAnimation measures
    /// elapsed wall-clock time from it against ExtendDelay, and it is null otherwise.
    /// </summary>
    DateTime? _tooltipVisibleStartTime;
    /// <summary>
    /// Presenter of the tooltip currently shown; ShowTooltipStage builds a new one whenever no
    /// tooltip is visible and reuses it when switching stages.
    /// </summary>
    TooltipPresenter? _activeTooltipPresenter;
    /// <summary>
    /// Definition captured when the tooltip starts, so the timers and stage switches keep using it
    /// even if the tooltip properties change while it is showing.
    /// </summary>
    TooltipDefinition? _activeTooltipDefinition;
    /// <summary>
    /// Stage now on screen; ExtendTooltip uses it to avoid extending twice, and HideTooltip resets
    /// it to None.
    /// </summary>
    TooltipStage _activeTooltipStage = TooltipStage.None;
    /// <summary>
    /// Size passed to the presenter as reserved room; during a basic countdown it is the larger of
    /// the basic and extended panel sizes in each dimension.
    /// </summary>
    SizeF _activeTooltipReservedPanelSize = SizeF.Empty;
    /// <summary>
    /// False only when the basic panel is more than half a pixel wider than the extended panel;
    /// handed to the presenter on every stage change.
    /// </summary>
    bool _activeTooltipPreserveRequestedAnchorWithinPopup = true;
    protected bool _isDropDownVisible = false;
    protected bool _isTooltipVisible = false;
    protected bool _isFlyoutVisible = false;
    /// <summary>
    /// Id that the popup handler accepted for the visible tooltip; Guid.Empty when none is shown,
    /// and used as the id of the hide request.
    /// </summary>
    protected Guid _currentTooltipId = Guid.Empty;
    protected bool _isAnimatingTooltip = false;
    // A tooltip shows without delay when the pointer reaches another owner
    // shortly after the previous tooltip was hidden.
    static DateTime _lastTooltipHideTime = DateTime.MinValue;
    /// <summary>
    /// Created once per process, so every control's tooltip request carries this same popup id.
    /// </summary>
    static readonly Guid _sharedTooltipId = Guid.NewGuid();

    RectangleF _bounds;
    bool _isDisposed;
    /// <summary>
    /// Single focus slot across all control trees; read and written through FocusedControl so focus
    /// callbacks fire.
    /// </summary>
    static Control? _focusedControl;
    Padding _padding = new Padding(0);
    /// <summary>
    /// Subscriptions made by the constructor; Dispose disposes them before completing the subjects.
    /// </summary>
    readonly List<IDisposable> _eventSubscriptions = new();
    /// <summary>
    /// Run once, in the order added, by Dispose; TrackDispose runs an action at once when the
    /// control is already disposed.
    /// </summary>
    readonly List<Action> _disposeActions = new();

    public abstract void Draw(SKCanvas canvas);

    public PopupType PopupType { get; set; }
    /// <summary>
    /// Checked by IsPopupInteractionTarget on the ancestor chain and by CloseContainingPopup, which
    /// does nothing while it is null.
    /// </summary>
    public Guid? ContainingPopupId { get; set; }

    /// <summary>
    /// Invoked on every ShowDropDown, so each open gets fresh content.
    /// </summary>
    public Func<Control>? DropDownContentFactory { get; set; }
    public Anchor DropDownAnchor { get; set; }
    public float DropDownMinWidth { get; set; }
    public bool DropDownRequestsKeyboardFocus { get; set; }

    /// <summary>
    /// When present and enabled it takes precedence over TooltipText, TooltipContent and the
    /// factories in GetEffectiveTooltipDefinition.
    /// </summary>
    public TooltipDefinition? TooltipDefinition { get; set; }
    public string? TooltipText { get; set; }
    public Control? TooltipContent { get; set; }
    public Func<Control>? TooltipContentFactory { get; set; }
    /// <summary>
    /// Used only when GetEffectiveTooltipDefinition builds a definition itself; an explicit
    /// TooltipDefinition carries its own anchor.
    /// </summary>
    public Anchor TooltipAnchor { get; set; }

    /// <summary>
    /// Besides supplying flyout content, a non-null factory with an open flyout stops tooltips from
    /// showing on this control.
    /// </summary>
    public Func<Control>? FlyoutContentFactory { get; set; }

    /// <summary>
    /// Gets or sets the Drop Down offset.
    /// </summary>
    public SizeF DropDownOffset { get; set; } = SizeF.Empty;

    /// <summary>
    /// Same id is used for the show request and the later hide request, so both refer to the same
    /// popup.
    /// </summary>
    protected Guid _dropDownId = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the Tooltip offset.
    /// </summary>
    public SizeF TooltipOffset { get; set; } = SizeF.Empty;
    /// <summary>
    /// Gets or sets the Tooltip delay.
    /// </summary>
    public int TooltipDelay { get; set; } = 350;

    /// <summary>
    /// Gets or sets the Flyout offset.
    /// </summary>
    public SizeF FlyoutOffset { get; set; } = SizeF.Empty;
    /// <summary>
    /// Gets or sets the Flyout identifier.
    /// </summary>
    public Guid FlyoutId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Gets or sets the Flyout minimum width.
    /// </summary>
    public float FlyoutMinWidth { get; set; } = 300f;

    /// <summary>
    /// Gets or sets the animation duration in seconds.
    /// </summary>
    protected float? OverrideDuration { get; set; }

    /// <summary>
    /// When null, GetEffectiveEasing falls back to the style value for AnimationKey.
    /// </summary>
    protected EasingType? OverrideEasing { get; set; }

    protected AnimationKey AnimationKey { get; set; }

    /// <summary>
    /// Per-instance override first, otherwise the StyleManager duration registered for
    /// AnimationKey; GetEffectiveEasing resolves easing the same way.
    /// </summary>
    protected float GetEffectiveDuration()
    {
        return OverrideDuration ?? syrarix.UI.Core.StyleManager.GetAnimationDuration(AnimationKey);
    }

    protected EasingType GetEffectiveEasing()
    {
        return OverrideEasing ?? syrarix.UI.Core.StyleManager.GetAnimationEasing(AnimationKey);
    }

    /// <summary>
    /// Captures the shared AnimationManager instance when the control is constructed.
    /// </summary>
    protected AnimationManager AnimationManager { get; } = syrarix.UI.Core.AnimationManager.Instance;

    /// <summary>
    /// Gets or sets whether the control is visible.
    /// </summary>
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Gets or sets the NeedsAnimation callback.
    /// </summary>
    public Action? NeedsAnimation { get; set; }

    /// <summary>
    /// Writing a different rectangle marks both the old and the new visual area dirty through
    /// MarkMovedBoundsDirty; assigning an equal value does nothing.
    /// </summary>
    public RectangleF Bounds
    {
        get => _bounds;
        set
        {
            if (_bounds == value) return;
            var previous = _bounds;
            _bounds = value;
            MarkMovedBoundsDirty(previous, value);
        }
    }

    public float? FixedWidth { get; set; }
    public float? FixedHeight { get; set; }

    public string? DocumentationId { get; set; }
    public string? DocumentationModuleSlug { get; set; }
    public bool ShowExtendedDocumentationTooltip { get; set; }
    public bool SuppressDocumentationTooltip { get; set; }

    /// <summary>
    /// Changed only through SetParent, which InsertChild calls after adding the child to Children.
    /// </summary>
    public Control? Parent { get; private set; }

    /// <summary>
    /// MarkDirty calls this only when no NeedsRedrawRect handler is set, and only on the
    /// clean-to-dirty transition.
    /// </summary>
    public Action? NeedsRedraw { get; set; }
    public Action<RectangleF>? NeedsRedrawRect { get; set; }

    /// <summary>
    /// The setter marks the control dirty only when the new padding differs from the current one.
    /// </summary>
    public Padding Padding
    {
        get => _padding;
        set
        {
            if (_padding != value)
            {
                _padding = value;
                MarkDirty();
            }
        }
    }

    public Action? NeedsLayout { get; set; }

    /// <summary>
    /// Overwrites the handler on every control in the subtree; children inserted later receive it
    /// from InsertChild when this control has one.
    /// </summary>
    public void PropagateNeedsLayout(Action handler)
    {
        NeedsLayout = handler;
        foreach (var child in Children)
        {
            child.PropagateNeedsLayout(handler);
        }
    }

    public Action<CursorType>? CursorChanged { get; set; }

    public void PropagateCursorChanged(Action<CursorType> handler)
    {
        CursorChanged = handler;
        foreach (var child in Children)
        {
            child.PropagateCursorChanged(handler);
        }
    }

    public Action<AssetDragData>? AssetDragStarted { get; set; }

    public void PropagateAssetDragStarted(Action<AssetDragData> handler)
    {
        AssetDragStarted = handler;
        foreach (var child in Children)
        {
            child.PropagateAssetDragStarted(handler);
        }
    }

    /// <summary>
    /// Unlike the layout, cursor and asset-drag handlers, these are assigned even when null, so
    /// passing null clears them throughout the subtree.
    /// </summary>
    public void PropagateAnimationHandlers(Action? redrawHandler, Action? animationHandler)
    {
        NeedsRedraw = redrawHandler;
        NeedsAnimation = animationHandler;
        foreach (var child in Children)
        {
            child.PropagateAnimationHandlers(redrawHandler, animationHandler);
        }
    }

    public void PropagateDirtyRegionHandler(Action<RectangleF>? dirtyRegionHandler)
    {
        NeedsRedrawRect = dirtyRegionHandler;
        foreach (var child in Children)
        {
            child.PropagateDirtyRegionHandler(dirtyRegionHandler);
        }
    }

    /// <summary>
    /// Only records the parent; it does not change either parent's Children list, which InsertChild
    /// handles.
    /// </summary>
    public void SetParent(Control? parent)
    {
        Parent = parent;
    }

    /// <summary>
    /// Raised through RaisePopupRequested, which moves on to the parent until some subscriber sets
    /// Handled.
    /// </summary>
    public event EventHandler<PopupRequestEventArgs>? PopupRequested;
    public event EventHandler<PopupHideRequestEventArgs>? PopupHideRequested;

    public bool IsDisposed => _isDisposed;

    /// <summary>
    /// After disposal the action runs immediately instead of being queued, so late registrations
    /// are still cleaned up.
    /// </summary>
    public void TrackDispose(Action disposeAction)
    {
        if (_isDisposed)
        {
            disposeAction();
            return;
        }
        _disposeActions.Add(disposeAction);
    }

    public void TrackDispose(IDisposable disposable)
    {
        TrackDispose(disposable.Dispose);
    }

    /// <summary>
    /// Adding through InsertChild or AddChild is what wires the parent link and handlers; adding to
    /// this list directly skips that.
    /// </summary>
    public List<Control> Children { get; } = new();

    /// <summary>
    /// Starts true; MarkDirty and child notifications set it, and only subclasses can clear it.
    /// </summary>
    public bool IsDirty { get; protected set; } = true;

    /// <summary>
    /// Each subject is an event channel; the Process methods push into them and the constructor
    /// subscribes the matching On method.
    /// </summary>
    public Subject<SizeF> SizeChanged { get; } = new();
    public Subject<MouseEvent> MouseDown { get; } = new();
    public Subject<MouseEvent> MouseUp { get; } = new();
    public Subject<MouseEvent> MouseMove { get; } = new();
    public Subject<MouseEvent> MouseClick { get; } = new();
    public Subject<MouseEvent> MouseDoubleClick { get; } = new();
    public Subject<MouseEvent> MouseWheel { get; } = new();
    public Subject<MouseEvent> MouseEnter { get; } = new();
    public Subject<MouseEvent> MouseLeave { get; } = new();
    public Subject<KeyEvent> KeyDown { get; } = new();
    public Subject<KeyEvent> KeyUp { get; } = new();
    public Subject<string> TextInput { get; } = new();

    public bool PreserveFocusOnPopupInteraction { get; set; } = true;

    /// <summary>
    /// MouseEnter and MouseLeave are always subscribed because tooltips depend on them; the others
    /// only when the Handles override returns true. Those overrides are read while the base
    /// constructor runs, before any derived constructor body, so they must not depend on state that
    /// body sets.
    /// </summary>
    public Control()
    {
        _eventSubscriptions.Add(MouseEnter.Subscribe(OnMouseEnter));
        _eventSubscriptions.Add(MouseLeave.Subscribe(OnMouseLeave));
        if (HandlesSizeChanged) _eventSubscriptions.Add(SizeChanged.Subscribe(OnSizeChanged));
        if (HandlesMouseDown) _eventSubscriptions.Add(MouseDown.Subscribe(OnMouseDown));
        if (HandlesMouseUp) _eventSubscriptions.Add(MouseUp.Subscribe(OnMouseUp));
        if (HandlesMouseMove) _eventSubscriptions.Add(MouseMove.Subscribe(OnMouseMove));
        if (HandlesMouseClick) _eventSubscriptions.Add(MouseClick.Subscribe(OnMouseClick));
        if (HandlesMouseDoubleClick) _eventSubscriptions.Add(MouseDoubleClick.Subscribe(OnMouseDoubleClick));
        if (HandlesMouseWheel) _eventSubscriptions.Add(MouseWheel.Subscribe(OnMouseWheel));
        if (HandlesKeyDown) _eventSubscriptions.Add(KeyDown.Subscribe(OnKeyDown));
        if (HandlesKeyUp) _eventSubscriptions.Add(KeyUp.Subscribe(OnKeyUp));
        if (HandlesTextInput) _eventSubscriptions.Add(TextInput.Subscribe(OnTextInput));
    }

    /// <summary>
    /// Opt-in flags read once by the constructor; changing the value after construction does not
    /// add or remove a subscription.
    /// </summary>
    protected virtual bool HandlesSizeChanged => false;
    protected virtual bool HandlesMouseDown => false;
    protected virtual bool HandlesMouseUp => false;
    protected virtual bool HandlesMouseMove => false;
    protected virtual bool HandlesMouseClick => false;
    protected virtual bool HandlesMouseDoubleClick => false;
    protected virtual bool HandlesMouseWheel => false;
    protected virtual bool HandlesKeyDown => false;
    protected virtual bool HandlesKeyUp => false;
    protected virtual bool HandlesTextInput => false;

    protected virtual void OnSizeChanged(SizeF size) { }
    protected virtual void OnMouseDown(MouseEvent e) { }
    protected virtual void OnMouseUp(MouseEvent e) { }
    protected virtual void OnMouseMove(MouseEvent e) { }
    protected virtual void OnMouseClick(MouseEvent e) { }
    protected virtual void OnMouseDoubleClick(MouseEvent e) { }
    protected virtual void OnMouseWheel(MouseEvent e) { }
    protected virtual void OnKeyDown(KeyEvent e) { }
    protected virtual void OnKeyUp(KeyEvent e) { }
    protected virtual void OnTextInput(string text) { }

    /// <summary>
    /// The flag is set first so a re-entrant Dispose returns at once. Static input references and
    /// focus that point into this subtree are cleared and popups closed while the Parent chain is
    /// still usable for hide requests; subjects are completed last. A disposed Subject throws on
    /// OnNext, which is why the routing code checks IsDisposed before pushing events. Children are
    /// not disposed here.
    /// </summary>
    public virtual void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;

        // Clears capture, hover, pending click and wheel latch for this control and its
        // descendants.
        ClearInputStateFor(this);
        if (IsWithinSubtree(_focusedControl, this))
        {
            _focusedControl = null;
        }
        // Hide requests bubble through Parent, so this must run before callers detach the control.
        CloseActivePopups();

        foreach (var subscription in _eventSubscriptions)
        {
            subscription.Dispose();
        }
        _eventSubscriptions.Clear();

        foreach (var disposeAction in _disposeActions)
        {
            disposeAction();
        }
        _disposeActions.Clear();

        SizeChanged.Dispose();
        MouseDown.Dispose();
        MouseUp.Dispose();
        MouseMove.Dispose();
        MouseClick.Dispose();
        MouseDoubleClick.Dispose();
        MouseWheel.Dispose();
        MouseEnter.Dispose();
        MouseLeave.Dispose();
        KeyDown.Dispose();
        KeyUp.Dispose();
        TextInput.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reports the control's own area in root coordinates, computed by GetRootVisualDirtyBounds.
    /// </summary>
    public void MarkDirty()
    {
        MarkDirty(GetRootVisualDirtyBounds());
    }

    /// <summary>
    /// With a region handler every non-empty rectangle is reported, even when the control is
    /// already dirty, so each area reaches the host. Without one NeedsRedraw fires only when
    /// IsDirty goes from false to true, coalescing repeated calls. Either way the ancestors are
    /// flagged dirty.
    /// </summary>
    public void MarkDirty(RectangleF dirtyBounds)
    {
        bool hasRegionHandler = NeedsRedrawRect != null;
        bool wasDirty = IsDirty;
        IsDirty = true;
        if (hasRegionHandler)
        {
            if (!dirtyBounds.IsEmpty)
            {
                NeedsRedrawRect?.Invoke(dirtyBounds);
            }
        }
        else if (!wasDirty)
        {
            NeedsRedraw?.Invoke();
        }
        Parent?.MarkDirtyFromChild();
    }

    /// <summary>
    /// Stops at the first ancestor already dirty; ancestors invoke no handlers because the
    /// originating control already reported its area.
    /// </summary>
    private void MarkDirtyFromChild()
    {
        if (IsDirty) return;
        IsDirty = true;
        Parent?.MarkDirtyFromChild();
    }

    /// <summary>
    /// Uses Bounds size, falling back to DesiredSize before the first Arrange, placed at the visual
    /// position and grown by 2 on each side. Example: visual position (10, 20) and size 100x30 give
    /// (8, 18, 104, 34). Zero, negative or NaN sizes yield an empty rectangle, which MarkDirty does
    /// not report.
    /// </summary>
    private RectangleF GetRootVisualDirtyBounds()
    {
        var visual = GetVisualPosition(PointF.Empty);
        float width = Bounds.Width > 0 ? Bounds.Width : DesiredSize.Width;
        float height = Bounds.Height > 0 ? Bounds.Height : DesiredSize.Height;
        if (width <= 0 || height <= 0 || float.IsNaN(width) || float.IsNaN(height)) return RectangleF.Empty;
        var dirty = new RectangleF(visual.X, visual.Y, width, height);
        dirty.Inflate(2, 2);
        return dirty;
    }

    /// <summary>
    /// Renders into an offscreen surface with Bounds temporarily set to the surface size in
    /// unscaled units and restored in finally. Example: width 800 and scale 2 lay the control out
    /// 400 wide and draw it into 800 pixels. Both Bounds assignments go through the setter and can
    /// mark the control dirty.
    /// </summary>
    public void SaveAsImage(string filePath, int width, int height, float scale = 1f)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        if (scale != 1f)
        {
            canvas.Scale(scale);
        }

        var originalBounds = Bounds;
        Bounds = new RectangleF(0, 0, width / scale, height / scale);
        try
        {
            Draw(canvas);
        }
        finally
        {
            Bounds = originalBounds;
        }

        // Creates the target directory when a non-empty directory part does not exist yet.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // Writes to a temporary file beside the target and then moves it over filePath, so a
        // failed encode or write leaves any existing file at filePath untouched.
        var tempPath = filePath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        try
        {
            using (var stream = File.Create(tempPath))
            {
                data.SaveTo(stream);
            }
            File.Move(tempPath, filePath, true);
        }
        catch
        {
            throw;
        }
        finally
        {
            // Removes the temporary file when the move did not happen; errors here are swallowed
            // so they cannot replace the exception already propagating or fail a save that
            // succeeded.
            try
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Shows at once without fade when any control's tooltip was hidden less than this definition's
    /// ShowDelay ago, or when ShowDelay is zero or less. Otherwise it starts the hover clock and
    /// registers for animation so UpdateAnimation can show it later. Example: ShowDelay 350 and the
    /// last hide 200 ms ago shows immediately; 400 ms ago waits 350 ms.
    /// </summary>
    protected virtual void OnMouseEnter(MouseEvent e)
    {
        var tooltipDefinition = GetEffectiveTooltipDefinition();
        if (tooltipDefinition == null || !tooltipDefinition.IsEnabled) return;
        // An open flyout on this control suppresses its tooltip.
        if (FlyoutContentFactory != null && _isFlyoutVisible) return;

        _activeTooltipDefinition = tooltipDefinition;

        if (tooltipDefinition.ShowDelay <= 0 || (DateTime.Now - _lastTooltipHideTime).TotalMilliseconds < tooltipDefinition.ShowDelay)
        {
            ShowTooltip(skipFadeIn: true);
        }
        else
        {
            _hoverStartTime = DateTime.Now;
            _isAnimatingTooltip = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
    }

    /// <summary>
    /// Clearing the hover clock and flag stops a pending delayed show in UpdateAnimation even when
    /// no tooltip is visible yet.
    /// </summary>
    protected virtual void OnMouseLeave(MouseEvent e)
    {
        _hoverStartTime = null;
        _tooltipVisibleStartTime = null;
        _isAnimatingTooltip = false;
        if (_isTooltipVisible)
        {
            // Emits a trace record only when StutterTrace is enabled, passing the pointer X as the
            // numeric value.
            if (StutterTrace.Enabled) StutterTrace.Emit("tooltip.ownerLeave",
                e.Location.X,
                $"{GetType().Name} y={e.Location.Y:0}");
            HideTooltip();
        }
    }

    /// <summary>
    /// Resolves the definition again, so the shown tooltip reflects the current properties, and
    /// starts in the basic stage when one exists, otherwise directly in the extended stage.
    /// </summary>
    protected virtual void ShowTooltip(bool skipFadeIn = false)
    {
        var tooltipDefinition = GetEffectiveTooltipDefinition();
        if (tooltipDefinition == null || !tooltipDefinition.IsEnabled) return;
        if (FlyoutContentFactory != null && _isFlyoutVisible) return;

        _activeTooltipDefinition = tooltipDefinition;
        var initialStage = tooltipDefinition.HasBasicStage
            ? TooltipStage.Basic
            : TooltipStage.Extended;
        ShowTooltipStage(initialStage, skipFadeIn, animateResize: false);
    }

    /// <summary>
    /// Acts as a toggle: with the flyout already open it closes it and returns.
    /// </summary>
    protected virtual void ShowFlyout()
    {
        if (FlyoutContentFactory == null) return;

        if (_isFlyoutVisible)
        {
            HideFlyout();
            return;
        }

        var content = FlyoutContentFactory();
        content.PopupType = PopupType.Flyout;

        // Animate from the right if it's a syrarix.UI.Core.Panel
        if (content is Panel panel)
        {
            panel.AnimationKey = UI.Core.AnimationKey.Expansion;
            panel.OverrideDuration = 0.3f;
            panel.StartSlideInFromRight();
        }

        // Measured without limits; the width is at least FlyoutMinWidth when that is positive.
        // Example: minimum 300 with a desired width of 240 gives 300; a desired width of 420 gives
        // 420.
        var availableSize = new SizeF(float.PositiveInfinity, float.PositiveInfinity);
        content.Measure(availableSize);

        float desiredWidth = FlyoutMinWidth > 0 ? FlyoutMinWidth : content.DesiredSize.Width;
        float width = Math.Max(content.DesiredSize.Width, desiredWidth);
        var size = new SizeF(width, content.DesiredSize.Height);

        content.Arrange(new RectangleF(0, 0, size.Width, size.Height));

        // Only the width and height of Bounds feed the anchor math; the visual position and
        // FlyoutOffset then turn the result into root coordinates.
        var p = GetAnchoredPosition(Bounds, size, FlyoutAnchor);
        var globalVisual = GetVisualPosition(PointF.Empty);
        var pos = new PointF(globalVisual.X + p.X + FlyoutOffset.Width, globalVisual.Y + p.Y + FlyoutOffset.Height);

        // OnClosed lets the host clear the open flag when it closes the flyout itself.
        var args = new PopupRequestEventArgs
        {
            Id = FlyoutId,
            Content = content,
            Position = pos,
            OnClosed = () => _isFlyoutVisible = false
        };

        // The flyout counts as open only when some handler in the parent chain accepted the
        // request.
        RaisePopupRequested(args);
        if (args.Handled)
        {
            _isFlyoutVisible = true;
        }
    }

    /// <summary>
    /// Gets or sets the Flyout anchor.
    /// </summary>
    public Anchor FlyoutAnchor { get; set; }

    /// <summary>
    /// Clears the open flag whether or not any handler accepted the hide request.
    /// </summary>
    protected virtual void HideFlyout()
    {
        if (!_isFlyoutVisible) return;

        var args = new PopupHideRequestEventArgs { Id = FlyoutId };
        RaisePopupHideRequested(args);
        _isFlyoutVisible = false;
    }

    /// <summary>
    /// Records the hide time used by OnMouseEnter for quick re-showing, and resets all active
    /// tooltip state so the next show builds a new presenter.
    /// </summary>
    protected virtual void HideTooltip()
    {
        if (!_isTooltipVisible) return;
        var args = new PopupHideRequestEventArgs { Id = _currentTooltipId };
        RaisePopupHideRequested(args);
        _isTooltipVisible = false;
        _lastTooltipHideTime = DateTime.Now;
        _currentTooltipId = Guid.Empty;
        _activeTooltipPresenter = null;
        _activeTooltipDefinition = null;
        _activeTooltipStage = TooltipStage.None;
        _activeTooltipReservedPanelSize = SizeF.Empty;
        _activeTooltipPreserveRequestedAnchorWithinPopup = true;
        _tooltipVisibleStartTime = null;
    }

    protected void ToggleDropDown()
    {
        if (_isDropDownVisible)
        {
            HideDropDown();
        }
        else
        {
            ShowDropDown();
        }
    }

    /// <summary>
    /// Wraps the factory result in a DropDownPanel unless it already is one. The width is at least
    /// DropDownMinWidth, or this control's width when no minimum is set, plus the panel's left and
    /// right shadow padding. Example: control width 120, no minimum and shadow 8 on each side give
    /// 136; a panel wanting only 100 is arranged 136 wide.
    /// </summary>
    protected virtual void ShowDropDown()
    {
        if (DropDownContentFactory == null) return;

        var content = DropDownContentFactory();
        var dropDown = content as DropDownPanel ?? new DropDownPanel(content);
        dropDown.PopupType = PopupType.DropDown;

        var availableSize = new SizeF(float.PositiveInfinity, float.PositiveInfinity);
        dropDown.Measure(availableSize);

        float desiredWidth = DropDownMinWidth > 0 ? DropDownMinWidth : this.Bounds.Width;
        var shadow = dropDown.GetShadowPadding();
        desiredWidth += shadow.Left + shadow.Right;
        float width = Math.Max(dropDown.DesiredSize.Width, desiredWidth);
        float height = dropDown.DesiredSize.Height;

        dropDown.Arrange(new RectangleF(0, 0, width, height));

        // Calculate position to show it below or above this control
        var pos = GetDropDownPosition(new SizeF(width, height), shadow);

        var args = new PopupRequestEventArgs
        {
            Id = _dropDownId,
            RequestKeyboardFocus = DropDownRequestsKeyboardFocus,
            Content = dropDown,
            Position = pos,
            DesiredWidth = width,
            DesiredHeight = height,
            OnClosed = () => _isDropDownVisible = false
        };

        // Focus goes to the factory's content rather than the wrapper. When no handler accepts the
        // request, the panel built here is disposed.
        RaisePopupRequested(args);
        if (args.Handled)
        {
            _isDropDownVisible = true;
            if (DropDownRequestsKeyboardFocus)
            {
                content.SetFocus();
            }
        }
        else
        {
            dropDown.Dispose();
        }
    }

    /// <summary>
    /// The open flag is cleared only when a handler confirms the hide; OnClosed also clears it when
    /// the host closes the popup.
    /// </summary>
    protected virtual void HideDropDown()
    {
        var args = new PopupHideRequestEventArgs { Id = _dropDownId };
        RaisePopupHideRequested(args);
        if (args.Handled)
        {
            _isDropDownVisible = false;
        }
    }

    /// <summary>
    /// Passes the shadow padding so left-side anchors account for the panel's shadow, then adds the
    /// visual position and DropDownOffset.
    /// </summary>
    protected virtual PointF GetDropDownPosition(SizeF size, Padding shadow)
    {
        var globalVisualPos = GetVisualPosition(PointF.Empty);
        var p = GetAnchoredPosition(this.Bounds, size, DropDownAnchor, true, shadow);
        return new PointF(globalVisualPos.X + p.X + DropDownOffset.Width, globalVisualPos.Y + p.Y + DropDownOffset.Height);
    }

    /// <summary>
    /// Closes the popup that contains this control (isolates closing to one tree).
    /// </summary>
    public void CloseContainingPopup()
    {
        // Requests a hide for the popup this control lives in, bubbling up its own Parent chain;
        // does nothing outside a popup.
        if (ContainingPopupId.HasValue)
        {
            var args = new PopupHideRequestEventArgs { Id = ContainingPopupId.Value };
            RaisePopupHideRequested(args);
        }
    }

    /// <summary>
    /// Returns true while further frames are needed. The first block waits out the show delay; the
    /// second advances the basic stage's countdown bar and extends the tooltip when it fills;
    /// presenter size animations also keep it active. Timing uses DateTime.Now rather than
    /// deltaTime. Example: ExtendDelay 2000 with 500 ms elapsed sets progress 0.25.
    /// </summary>
    public virtual bool UpdateAnimation(float deltaTime)
    {
        bool active = false;
        if (_isAnimatingTooltip && _hoverStartTime.HasValue && !_isTooltipVisible)
        {
            // Uses the captured definition's delay, falling back to TooltipDelay when none was
            // captured.
            var showDelay = _activeTooltipDefinition?.ShowDelay ?? TooltipDelay;
            var elapsedTooltip = (DateTime.Now - _hoverStartTime.Value).TotalMilliseconds;
            if (elapsedTooltip >= showDelay)
            {
                ShowTooltip(skipFadeIn: false);
                _isAnimatingTooltip = false;
            }
            else
            {
                active = true;
            }
        }

        if (_isTooltipVisible && _activeTooltipDefinition != null && _activeTooltipPresenter != null)
        {
            if (_activeTooltipStage == TooltipStage.Basic &&
                _activeTooltipDefinition.UsesProgressCountdown &&
                _tooltipVisibleStartTime.HasValue)
            {
                // A zero or negative ExtendDelay extends at once, which also keeps the division
                // below from using zero.
                if (_activeTooltipDefinition.ExtendDelay <= 0)
                {
                    ExtendTooltip();
                    active = true;
                }
                else
                {
                    float elapsed = (float)(DateTime.Now - _tooltipVisibleStartTime.Value).TotalMilliseconds;
                    // Stage progress is purely visual. Extension below is the
                    // semantic event, so skipping or throttling frames can only
                    // coarsen the indicator and cannot show basic stage twice.
                    float progress = Math.Clamp(elapsed / _activeTooltipDefinition.ExtendDelay, 0f, 1f);
                    _activeTooltipPresenter.SetProgress(progress);

                    if (progress >= 1f)
                    {
                        ExtendTooltip();
                    }
                    else
                    {
                        active = true;
                    }
                }
            }

            // Stays active while the presenter animates its size, for example after an extension
            // that resizes.
            if (_activeTooltipPresenter.IsSizeAnimating)
            {
                active = true;
            }
        }

        return active;
    }

    /// <summary>
    /// An explicit enabled TooltipDefinition wins; when it has no extended stage but a
    /// documentation entry exists and extended tooltips are switched on, a copy gets the
    /// documentation content as its extended stage. Otherwise basic content comes, in order, from
    /// TooltipContentFactory, TooltipContent, the documentation tooltip text, TooltipText, then the
    /// documentation title. Returns null when there is neither basic content nor a documentation
    /// entry.
    /// </summary>
    private TooltipDefinition? GetEffectiveTooltipDefinition()
    {
        // Suppression on any ancestor disables the documentation entry for the whole subtree.
        var documentationEntry = ResolveInheritedSuppressDocumentationTooltip() ? null : ResolveDocumentationTooltipEntry();
        bool showExtended = ResolveInheritedShowExtendedDocumentationTooltip();

        if (TooltipDefinition?.IsEnabled ?? false)
        {
            if (TooltipDefinition.HasExtendedStage || documentationEntry == null || !showExtended)
            {
                return TooltipDefinition;
            }
            return CloneTooltipDefinition(TooltipDefinition, null, () => TooltipFactory.CreateDocumentationContent(documentationEntry));
        }

        Func<Control>? basicFactory = null;
        bool reuseBasicContent = false;
        if (TooltipContentFactory != null)
        {
            basicFactory = TooltipContentFactory;
        }
        else if (TooltipContent != null)
        {
            // The same instance is handed out each time, so it is flagged as reused and the
            // presenter does not take ownership of it.
            basicFactory = () => TooltipContent;
            reuseBasicContent = true;
        }
        else if (!string.IsNullOrWhiteSpace(documentationEntry?.Tooltip))
        {
            basicFactory = () => TooltipFactory.CreateTextContent(documentationEntry!.Tooltip);
        }
        else if (!string.IsNullOrEmpty(TooltipText))
        {
            basicFactory = () => TooltipFactory.CreateTextContent(TooltipText);
        }
        else if (documentationEntry != null)
        {
            basicFactory = () => TooltipFactory.CreateTextContent(documentationEntry.Title);
        }

        if (basicFactory == null && documentationEntry == null) return null;

        return new TooltipDefinition
        {
            BasicContentFactory = basicFactory,
            ExtendedContentFactory = documentationEntry != null && showExtended
                ? () => TooltipFactory.CreateDocumentationContent(documentationEntry)
                : null,
            ReuseBasicContentInstance = reuseBasicContent,
            Anchor = TooltipAnchor,
            Offset = TooltipOffset,
            ShowDelay = TooltipDelay,
            ExtendDelay = 2000
        };
    }

    /// <summary>
    /// The id and the module slug are resolved independently, so each may come from a different
    /// ancestor; both must be non-blank and found in the catalog.
    /// </summary>
    private DocumentationEntry? ResolveDocumentationTooltipEntry()
    {
        var documentationId = ResolveInheritedDocumentationId();
        if (string.IsNullOrWhiteSpace(documentationId)) return null;

        var moduleSlug = ResolveInheritedDocumentationModuleSlug();
        if (string.IsNullOrWhiteSpace(moduleSlug)) return null;

        if (!DocumentationCatalog.TryGetEntry(moduleSlug, documentationId, out var entry)) return null;
        return entry;
    }

    /// <summary>
    /// Reads the flag from the nearest control that has a DocumentationId, not from the nearest
    /// control that sets the flag.
    /// </summary>
    private bool ResolveInheritedShowExtendedDocumentationTooltip()
    {
        for (Control? current = this; current != null; current = current.Parent)
        {
            if (!string.IsNullOrWhiteSpace(current.DocumentationId))
            {
                return current.ShowExtendedDocumentationTooltip;
            }
        }
        return false;
    }

    /// <summary>
    /// True when this control or any ancestor sets suppression.
    /// </summary>
    private bool ResolveInheritedSuppressDocumentationTooltip()
    {
        for (Control? current = this; current != null; current = current.Parent)
        {
            if (current.SuppressDocumentationTooltip) return true;
        }
        return false;
    }

    private string? ResolveInheritedDocumentationId()
    {
        for (Control? current = this; current != null; current = current.Parent)
        {
            if (!string.IsNullOrWhiteSpace(current.DocumentationId))
            {
                return current.DocumentationId;
            }
        }
        return null;
    }

    private string? ResolveInheritedDocumentationModuleSlug()
    {
        for (Control? current = this; current != null; current = current.Parent)
        {
            if (!string.IsNullOrWhiteSpace(current.DocumentationModuleSlug))
            {
                return current.DocumentationModuleSlug;
            }
        }
        return null;
    }

    /// <summary>
    /// Copies the listed settings; a non-null factory argument replaces the source's factory, and
    /// null keeps it.
    /// </summary>
    private static TooltipDefinition CloneTooltipDefinition(TooltipDefinition source, Func<Control>? basicContentFactory = null, Func<Control>? extendedContentFactory = null)
    {
        return new TooltipDefinition
        {
            BasicContentFactory = basicContentFactory ?? source.BasicContentFactory,
            ExtendedContentFactory = extendedContentFactory ?? source.ExtendedContentFactory,
            ReuseBasicContentInstance = source.ReuseBasicContentInstance,
            ReuseExtendedContentInstance = source.ReuseExtendedContentInstance,
            Anchor = source.Anchor,
            Offset = source.Offset,
            ShowDelay = source.ShowDelay,
            ExtendDelay = source.ExtendDelay,
            BasicMaxWidth = source.BasicMaxWidth,
            ExtendedMaxWidth = source.ExtendedMaxWidth
        };
    }

    /// <summary>
    /// Builds and measures the stage content, decides the reserved size, and creates a presenter
    /// when no tooltip is visible. Only a new presenter triggers a popup request; an extension
    /// swaps content inside the presenter already on screen.
    /// </summary>
    private void ShowTooltipStage(TooltipStage stage, bool skipFadeIn, bool animateResize)
    {
        if (_activeTooltipDefinition == null) return;

        var content = CreateTooltipStageContent(_activeTooltipDefinition, stage);
        bool degraded = AnimationManager.IsDegraded;
        bool showProgress = _activeTooltipDefinition.UsesProgressCountdown && stage == TooltipStage.Basic;
        float? maxWidth = stage switch
        {
            TooltipStage.Basic => _activeTooltipDefinition.BasicMaxWidth,
            TooltipStage.Extended => _activeTooltipDefinition.ExtendedMaxWidth,
            _ => null
        };

        var panelSize = TooltipPresenter.MeasurePanelSize(content, showProgress, maxWidth);
        // Example: a basic panel of 200x40 and an extended panel of 320x180 reserve 320x180 and
        // keep the anchor because 200 is not above 320.5; a basic panel 400 wide against 320
        // clears that flag. Measuring the extended stage builds a temporary content instance.
        if (stage == TooltipStage.Basic && showProgress)
        {
            // Reserve room for the extended stage so the popup keeps its place when it grows.
            var extendedSize = MeasureTooltipStagePanelSize(_activeTooltipDefinition, TooltipStage.Extended);
            _activeTooltipReservedPanelSize = new SizeF(Math.Max(panelSize.Width, extendedSize.Width), Math.Max(panelSize.Height, extendedSize.Height));
            _activeTooltipPreserveRequestedAnchorWithinPopup = panelSize.Width <= extendedSize.Width + 0.5f;
        }
        else if (stage == TooltipStage.Basic || !_isTooltipVisible || _activeTooltipReservedPanelSize.Width <= 0 || _activeTooltipReservedPanelSize.Height <= 0)
        {
            _activeTooltipReservedPanelSize = panelSize;
            _activeTooltipPreserveRequestedAnchorWithinPopup = true;
        }
        var reservedSize = _activeTooltipReservedPanelSize;

        // A fade-in runs only for a fresh presenter, and not when skipFadeIn is set or the
        // animation manager is degraded.
        bool isNewPresenter = _activeTooltipPresenter == null || !_isTooltipVisible;
        if (isNewPresenter)
        {
            _activeTooltipPresenter = new TooltipPresenter();
            if (!skipFadeIn && !degraded)
            {
                _activeTooltipPresenter.Opacity = 0f;
                _activeTooltipPresenter.StartFadeIn();
            }
        }

        // Reused instances are not owned by the presenter; everything else is.
        bool ownsContent = stage switch
        {
            TooltipStage.Basic => !_activeTooltipDefinition.ReuseBasicContentInstance,
            TooltipStage.Extended => !_activeTooltipDefinition.ReuseExtendedContentInstance,
            _ => true
        };

        var presenter = _activeTooltipPresenter!;
        presenter.SetPreserveRequestedAnchorWithinPopup(_activeTooltipPreserveRequestedAnchorWithinPopup);
        var anchor = _activeTooltipDefinition.Anchor;
        // Top-center and bottom-center anchors center the panel within the presenter.
        presenter.CenterPanelHorizontally = anchor == Anchor.BottomCenter || anchor == Anchor.TopCenter;
        presenter.SetStageContent(content, showProgress, animateResize, maxWidth, reservedSize, ownsContent);
        // A countdown starts empty; stages without one show a full indicator.
        presenter.SetProgress(showProgress ? 0f : 1f);
        _activeTooltipStage = stage;
        _tooltipVisibleStartTime = showProgress ? DateTime.Now : null;

        if (showProgress)
        {
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        if (isNewPresenter)
        {
            RequestTooltipPopup(presenter);
        }
    }

    /// <summary>
    /// Requires a visible tooltip whose definition has an extended stage, and does nothing once
    /// extended. The registration keeps frames coming for the resize animation.
    /// </summary>
    private void ExtendTooltip()
    {
        if (!_isTooltipVisible || _activeTooltipDefinition == null || !_activeTooltipDefinition.HasExtendedStage) return;
        if (_activeTooltipStage == TooltipStage.Extended) return;

        _tooltipVisibleStartTime = null;
        ShowTooltipStage(TooltipStage.Extended, skipFadeIn: true, animateResize: true);
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    /// <summary>
    /// Each stage falls back to the other stage's factory, and to empty text content when neither
    /// exists.
    /// </summary>
    private Control CreateTooltipStageContent(TooltipDefinition definition, TooltipStage stage)
    {
        var factory = stage switch
        {
            TooltipStage.Extended => definition.ExtendedContentFactory ?? definition.BasicContentFactory,
            _ => definition.BasicContentFactory ?? definition.ExtendedContentFactory
        };
        return factory?.Invoke() ?? TooltipFactory.CreateTextContent(string.Empty);
    }

    /// <summary>
    /// The anchored spot is computed for the visible panel size, then shifted by the presenter's
    /// extra size so the presenter's right and bottom edges line up with the placed panel. Example:
    /// a 200x40 panel inside a 320x180 presenter, not centered, moves the position 120 left and 140
    /// up. Centered placement uses the presenter width, so no horizontal shift occurs.
    /// </summary>
    private void RequestTooltipPopup(TooltipPresenter presenter)
    {
        presenter.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        presenter.Arrange(new RectangleF(0, 0, presenter.DesiredSize.Width, presenter.DesiredSize.Height));

        var presenterSize = presenter.DesiredSize;
        var panelSize = presenter.VisiblePanelSize.Width > 0 && presenter.VisiblePanelSize.Height > 0
            ? presenter.VisiblePanelSize
            : presenterSize;

        var anchorBounds = GetTooltipAnchorBounds();
        // The anchor rectangle's top-left in root coordinates.
        var position = GetVisualPosition(new PointF(anchorBounds.Left, anchorBounds.Top));
        var placementSize = presenter.CenterPanelHorizontally ? new SizeF(presenterSize.Width, panelSize.Height) : panelSize;
        var anchored = GetAnchoredPosition(new RectangleF(0, 0, anchorBounds.Width, anchorBounds.Height), placementSize, _activeTooltipDefinition!.Anchor);
        position = new PointF(position.X + anchored.X, position.Y + anchored.Y);
        position = new PointF(position.X + _activeTooltipDefinition.Offset.Width, position.Y + _activeTooltipDefinition.Offset.Height);
        position = new PointF(position.X + placementSize.Width - presenterSize.Width, position.Y + panelSize.Height - presenterSize.Height);

        var args = new PopupRequestEventArgs
        {
            Id = _sharedTooltipId,
            Content = presenter,
            Position = position,
            AppliedPosition = position
        };

        RaisePopupRequested(args);
        // The tooltip counts as visible only after a handler accepts, and the accepted id is the
        // one later hidden.
        if (args.Handled)
        {
            _currentTooltipId = args.Id;
            _isTooltipVisible = true;
        }
    }

    /// <summary>
    /// Rectangle in this control's local coordinates that the tooltip anchors to; by default the
    /// whole control.
    /// </summary>
    protected virtual RectangleF GetTooltipAnchorBounds()
    {
        return new RectangleF(0, 0, Bounds.Width, Bounds.Height);
    }

    /// <summary>
    /// Builds throwaway content only to measure it, disposing it in finally, even when measuring
    /// throws, unless the definition marks that stage's instance as reused. Returns empty when no
    /// factory exists.
    /// </summary>
    private static SizeF MeasureTooltipStagePanelSize(TooltipDefinition definition, TooltipStage stage)
    {
        var factory = stage switch
        {
            TooltipStage.Extended => definition.ExtendedContentFactory ?? definition.BasicContentFactory,
            _ => definition.BasicContentFactory ?? definition.ExtendedContentFactory
        };
        if (factory == null) return SizeF.Empty;

        var content = factory();
        try
        {
            bool showProgress = definition.UsesProgressCountdown && stage == TooltipStage.Basic;
            float? maxWidth = stage switch
            {
                TooltipStage.Basic => definition.BasicMaxWidth,
                TooltipStage.Extended => definition.ExtendedMaxWidth,
                _ => null
            };
            return TooltipPresenter.MeasurePanelSize(content, showProgress, maxWidth);
        }
        finally
        {
            bool ownsContent = stage switch
            {
                TooltipStage.Basic => !definition.ReuseBasicContentInstance,
                TooltipStage.Extended => !definition.ReuseExtendedContentInstance,
                _ => true
            };
            if (ownsContent)
            {
                content.Dispose();
            }
        }
    }

    /// <summary>
    /// Assigning the current control does nothing; otherwise the old control gets OnLostFocus
    /// before the switch and the new one OnGotFocus after it.
    /// </summary>
    protected static Control? FocusedControl
    {
        get => _focusedControl;
        set
        {
            if (ReferenceEquals(_focusedControl, value)) return;
            _focusedControl?.OnLostFocus();
            _focusedControl = value;
            _focusedControl?.OnGotFocus();
        }
    }

    public static bool HasActiveFocus => _focusedControl != null;
    /// <summary>
    /// SetFocus does not consult this.
    /// </summary>
    public virtual bool CanFocus => false;

    public void SetFocus() { FocusedControl = this; }
    public static void ClearFocus() { FocusedControl = null; }

    protected virtual void OnGotFocus() { }
    protected virtual void OnLostFocus() { }

    /// <summary>
    /// Clears focus only when the focused control is the root or one of its descendants.
    /// </summary>
    public static void ClearFocusIfRoot(Control root)
    {
        if (IsWithinSubtree(FocusedControl, root))
        {
            ClearFocus();
        }
    }

    /// <summary>
    /// Closes any visible tooltip, flyout, and drop-down owned by this control.
    /// </summary>
    public void CloseActivePopups()
    {
        // Each hide runs only when the matching popup is marked open.
        if (_isTooltipVisible) HideTooltip();
        if (_isFlyoutVisible) HideFlyout();
        if (_isDropDownVisible) HideDropDown();
    }

    /// <summary>
    /// While set, every mouse routing call that uses GetInputTarget goes to this control instead of
    /// the hit-tested one.
    /// </summary>
    protected static Control? MouseCaptureOwner { get; private set; }
    protected static Control? CurrentMouseOver { get; private set; }
    /// <summary>
    /// Recorded on mouse down; click and double-click are delivered only when the release hits this
    /// same control.
    /// </summary>
    protected static Control? LastMouseDownTarget { get; private set; }
    /// <summary>
    /// Read-only view of the current wheel latch target.
    /// </summary>
    internal static Control? WheelLatchTargetForTests => _wheelLatchTarget;

    /// <summary>
    /// Disposed controls cannot capture; a new capture replaces the old owner without calling its
    /// OnMouseCaptureLost.
    /// </summary>
    public void CaptureMouse()
    {
        if (!IsDisposed)
        {
            MouseCaptureOwner = this;
        }
    }

    /// <summary>
    /// Only the current owner can release its capture.
    /// </summary>
    public void ReleaseMouse()
    {
        if (ReferenceEquals(MouseCaptureOwner, this))
        {
            MouseCaptureOwner = null;
        }
    }

    protected virtual void OnMouseCaptureLost() { }

    /// <summary>
    /// Each static reference is cleared when it points at the control or any of its descendants.
    /// </summary>
    private static void ClearInputStateFor(Control control)
    {
        if (IsWithinSubtree(MouseCaptureOwner, control)) MouseCaptureOwner = null;
        if (IsWithinSubtree(CurrentMouseOver, control)) CurrentMouseOver = null;
        if (IsWithinSubtree(LastMouseDownTarget, control)) LastMouseDownTarget = null;
        if (IsWithinSubtree(_wheelLatchTarget, control)) _wheelLatchTarget = null;
    }

    private static void PruneDisposedInputState()
    {
        // Defensive cleanup for subscribers that replace a display surface
        // without notifying this global input router.
        if (MouseCaptureOwner?.IsDisposed == true) MouseCaptureOwner = null;
        if (CurrentMouseOver?.IsDisposed == true) CurrentMouseOver = null;
        if (LastMouseDownTarget?.IsDisposed == true) LastMouseDownTarget = null;
        if (_wheelLatchTarget?.IsDisposed == true) _wheelLatchTarget = null;
        // Focus is dropped directly, without calling OnLostFocus on the disposed control.
        if (_focusedControl?.IsDisposed == true) _focusedControl = null;
    }

    /// <summary>
    /// Walks up from the target; true at the first ancestor placed in a popup, false at a disposed
    /// one or at the top.
    /// </summary>
    private static bool IsPopupInteractionTarget(Control? target)
    {
        for (var current = target; current != null; current = current.Parent)
        {
            if (current.IsDisposed) return false;
            if (current.ContainingPopupId.HasValue) return true;
        }
        return false;
    }

    /// <summary>
    /// Gets whether the specified control belongs to the given tree.
    /// </summary>
    internal static bool IsWithinSubtree(Control? candidate, Control root)
    {
        // Walks up from the candidate, so a candidate equal to root counts and a null candidate
        // does not.
        for (var current = candidate; current != null; current = current.Parent)
        {
            if (ReferenceEquals(current, root)) return true;
        }
        return false;
    }

    /// <summary>
    /// Capture wins over hit testing; the location is hit-tested in this control's own coordinates,
    /// and a disposed result becomes null.
    /// </summary>
    private Control? GetInputTarget(PointF location)
    {
        PruneDisposedInputState();
        var target = MouseCaptureOwner ?? HitTest(location);
        return target?.IsDisposed == true ? null : target;
    }

    /// <summary>
    /// The same event object is reused, with Location rewritten into each control's local
    /// coordinates before delivery. The parent is read before OnNext so a handler that detaches the
    /// control does not change the path. Returns the control that set Handled, or null when none
    /// did. ToLocal works from root coordinates while HitTest uses the caller's, which agree when
    /// the Process methods are called on a root control.
    /// </summary>
    private static Control? BubbleMouseEvent(Control? target, MouseEvent e, PointF globalLocation, Func<Control, Subject<MouseEvent>> eventSelector)
    {
        var current = target;
        while (current != null)
        {
            if (current.IsDisposed) break;
            var parent = current.Parent;
            e.Location = current.ToLocal(globalLocation);
            eventSelector(current).OnNext(e);
            if (e.Handled) return current;
            current = parent?.IsDisposed == true ? null : parent;
        }
        return null;
    }

    /// <summary>
    /// Clears a stale capture owned by the deactivated tree without disturbing captures in others.
    /// </summary>
    public static void ClearMouseCaptureIfRoot(Control root)
    {
        // A disposed owner is dropped from any tree; a live owner is cleared only when it belongs
        // to root, and then gets OnMouseCaptureLost.
        if (MouseCaptureOwner?.IsDisposed == true)
        {
            MouseCaptureOwner = null;
            return;
        }

        if (!IsWithinSubtree(MouseCaptureOwner, root)) return;

        var owner = MouseCaptureOwner!;
        MouseCaptureOwner = null;
        owner.OnMouseCaptureLost();
    }

    /// <summary>
    /// Clears hover state owned by the deactivated tree and notifies its current target.
    /// </summary>
    public static void ClearMouseOverIfRoot(Control root)
    {
        // A disposed or in-tree hover target is cleared, and a live one receives a leave at (-1,
        // -1).
        var target = CurrentMouseOver;
        if (target == null) return;
        if (target.IsDisposed || IsWithinSubtree(target, root))
        {
            CurrentMouseOver = null;
            if (!target.IsDisposed) target.MouseLeave.OnNext(new MouseEvent { Location = new PointF(-1, -1) });
        }
    }

    /// <summary>
    /// Delivers the leave only to the hovered control, without bubbling, then clears hover and asks
    /// for animation and redraw.
    /// </summary>
    public void ProcessMouseLeave(PointF globalLocation, bool shift, bool control, bool alt)
    {
        PruneDisposedInputState();
        var oldTarget = CurrentMouseOver;
        if (oldTarget != null)
        {
            var leaveEvent = new MouseEvent { Location = oldTarget.ToLocal(globalLocation), Shift = shift, Control = control, Alt = alt };
            oldTarget.MouseLeave.OnNext(leaveEvent);
            CurrentMouseOver = null;
            NeedsAnimation?.Invoke();
            NeedsRedraw?.Invoke();
        }
    }

    /// <summary>
    /// Unlike ProcessMouseLeave, modifiers are always reported as not pressed.
    /// </summary>
    public void ForceMouseLeave()
    {
        PruneDisposedInputState();
        var oldTarget = CurrentMouseOver;
        if (oldTarget != null)
        {
            // Force leave without relying on global coordinates. The child gets
            // a negative local coordinate so run-clearing handlers know the
            // pointer has moved outside the control completely.
            var leaveEvent = new MouseEvent { Location = new PointF(-1, -1), Shift = false, Control = false, Alt = false };
            oldTarget.MouseLeave.OnNext(leaveEvent);
            CurrentMouseOver = null;
            NeedsAnimation?.Invoke();
            NeedsRedraw?.Invoke();
        }
    }

    /// <summary>
    /// A move that hits nothing returns before enter and leave handling, so CurrentMouseOver keeps
    /// its old value until a leave is processed.
    /// </summary>
    public void ProcessMouseMove(PointF location, bool shift, bool control, bool alt, PointF? screenLocation = null)
    {
        PruneDisposedInputState();
        var mouseEvent = new MouseEvent
        {
            Location = location,
            ScreenLocation = screenLocation ?? location,
            HasScreenLocation = screenLocation.HasValue,
            Shift = shift,
            Control = control,
            Alt = alt
        };

        var target = GetInputTarget(location);

        if (target == null) return;

        // Leave goes to the old target before enter goes to the new one, each to that control
        // alone without bubbling. The hover target is recorded after the enter handler runs and
        // only when it survived it.
        if (target != CurrentMouseOver)
        {
            if (CurrentMouseOver != null)
            {
                var oldTarget = CurrentMouseOver;
                var leaveEvent = new MouseEvent
                {
                    Location = oldTarget.ToLocal(location),
                    ScreenLocation = screenLocation ?? location,
                    HasScreenLocation = screenLocation.HasValue,
                    Shift = shift,
                    Control = control,
                    Alt = alt
                };
                oldTarget.MouseLeave.OnNext(leaveEvent);
            }

            var enterEvent = new MouseEvent
            {
                Location = target.ToLocal(location),
                ScreenLocation = screenLocation ?? location,
                HasScreenLocation = screenLocation.HasValue,
                Shift = shift,
                Control = control,
                Alt = alt
            };
            target.MouseEnter.OnNext(enterEvent);
            NeedsAnimation?.Invoke();
            CurrentMouseOver = target.IsDisposed ? null : target;
        }

        // Every move, including one that changed the hover target, also bubbles as MouseMove.
        BubbleMouseEvent(target, mouseEvent, location, current => current.MouseMove);
    }

    /// <summary>
    /// Focus is cleared when the click lands on anything other than the focused control itself,
    /// including its own children, unless that control keeps focus for popup clicks and the target
    /// lies inside a popup. The pending click target is recorded even when no control handles the
    /// press.
    /// </summary>
    public void ProcessMouseDown(PointF location, MouseButton button, bool shift, bool control, bool alt, PointF? screenLocation = null)
    {
        PruneDisposedInputState();
        // Clear focus if clicked outside a focused framework control tree.
        if (FocusedControl != null)
        {
            var clickTarget = GetInputTarget(location);
            if (clickTarget != FocusedControl)
            {
                // Keep ordinary keyboard controls focused when their popup owns the click.
                if (!FocusedControl.PreserveFocusOnPopupInteraction || !IsPopupInteractionTarget(clickTarget))
                    ClearFocus();
            }
        }

        var mouseEvent = new MouseEvent
        {
            Location = location,
            ScreenLocation = screenLocation ?? location,
            HasScreenLocation = screenLocation.HasValue,
            Button = button,
            Shift = shift,
            Control = control,
            Alt = alt
        };
        var target = GetInputTarget(location);
        if (target == null) return;

        LastMouseDownTarget = target;
        BubbleMouseEvent(target, mouseEvent, location, current => current.MouseDown);
    }

    public void ProcessMouseUp(PointF location, MouseButton button, bool shift, bool control, bool alt, PointF? screenLocation = null)
    {
        PruneDisposedInputState();
        var mouseEvent = new MouseEvent
        {
            Location = location,
            ScreenLocation = screenLocation ?? location,
            HasScreenLocation = screenLocation.HasValue,
            Button = button,
            Shift = shift,
            Control = control,
            Alt = alt
        };

        var target = GetInputTarget(location);

        if (target == null) return;

        BubbleMouseEvent(target, mouseEvent, location, current => current.MouseUp);
    }

    /// <summary>
    /// The click fires only when the current target is the one that received mouse down. Example:
    /// pressing on A and releasing over B delivers nothing and drops the pending click.
    /// </summary>
    public void ProcessMouseClick(PointF location, MouseButton button, bool shift, bool control, bool alt)
    {
        PruneDisposedInputState();
        var mouseEvent = new MouseEvent 
        { 
            Location = location, 
            Button = button,
            ClickCount = 1,
            Shift = shift,
            Control = control,
            Alt = alt
        };
        var target = GetInputTarget(location);
        if (target == null || target != LastMouseDownTarget)
        {
            // Any real target change consumes the pending click; stale gesture
            // targets must not fire a click into a newly hit-tested surface.
            LastMouseDownTarget = null;
            return;
        }

        BubbleMouseEvent(target, mouseEvent, location, current => current.MouseClick);

        LastMouseDownTarget = null;
    }

    /// <summary>
    /// The double-click event goes first; when nothing handles it, a separate single-click event
    /// with ClickCount 1 follows. Either way the pending target is consumed.
    /// </summary>
    public void ProcessMouseDoubleClick(PointF location, MouseButton button, bool shift, bool control, bool alt)
    {
        PruneDisposedInputState();
        var mouseEvent = new MouseEvent 
        { 
            Location = location, 
            Button = button,
            ClickCount = 2,
            Shift = shift,
            Control = control,
            Alt = alt
        };
        var target = GetInputTarget(location);
        if (target == null || target != LastMouseDownTarget)
        {
            LastMouseDownTarget = null;
            return;
        }

        // Send MouseDoubleClick first, then also send MouseClick if double-click is not handled
        BubbleMouseEvent(target, mouseEvent, location, current => current.MouseDoubleClick);

        // If double-click was not handled by any control, also send single MouseClick
        if (!mouseEvent.Handled)
        {
            // Create a new single-click event (ClickCount = 1) to distinguish from double-click
            var singleClickEvent = new MouseEvent 
            { 
                Location = location, 
                Button = button,
                ClickCount = 1, // Must be 1, not 2, so we can distinguish from Double click
                Shift = shift,
                Control = control,
                Alt = alt
            };
            BubbleMouseEvent(target, singleClickEvent, location, current => current.MouseClick);
        }

        LastMouseDownTarget = null;
    }

    /// <summary>
    /// Wheel events stay with the last handling control while there is no capture, that control is
    /// alive and in this tree, and the previous wheel event from any tree came at most 500 ms
    /// earlier. The latch becomes whichever control handles this event, or null when none does.
    /// Example: events at 0 and 300 ms reach the same inner list; one at 900 ms is hit-tested
    /// again.
    /// </summary>
    public void ProcessMouseWheel(PointF location, float delta)
    {
        PruneDisposedInputState();
        var mouseEvent = new MouseEvent { Location = location, Delta = delta };

        var now = WheelClock();
        var latchTarget = _wheelLatchTarget;
        var useLatchedTarget = MouseCaptureOwner == null
            && latchTarget != null
            && !latchTarget.IsDisposed
            && IsWithinSubtree(latchTarget, this)
            && now - _lastWheelTicks <= WheelLatchMilliseconds;

        // Trackpads and mice emit continuous deltas well under half a second
        // apart. Continuing from the recorded target preserves inner-scroll
        // behavior without coupling input routing to the Panel implementation.
        _lastWheelTicks = now;
        var target = useLatchedTarget ? latchTarget : GetInputTarget(location);
        _wheelLatchTarget = BubbleMouseEvent(target, mouseEvent, location, current => current.MouseWheel);
    }

    /// <summary>
    /// Returns false while any capture exists. The hit-tested control and then its ancestors get
    /// OnContextMenu until one sets Handled; the result tells the caller whether any control used
    /// the request.
    /// </summary>
    public bool ProcessContextMenu(PointF location)
    {
        PruneDisposedInputState();
        // Context menus are secondary to normal capture, but a drag in progress
        // should not be interrupted by a stray secondary-button event.
        if (MouseCaptureOwner != null) return false;

        var target = HitTest(location);
        var mouseEvent = new MouseEvent { Button = MouseButton.Right };
        var current = target;
        while (current != null && !mouseEvent.Handled)
        {
            if (current.IsDisposed) break;
            var parent = current.Parent;
            mouseEvent.Location = current.ToLocal(location);
            current.OnContextMenu(mouseEvent);
            current = parent;
        }

        return mouseEvent.Handled;
    }

    protected virtual void OnContextMenu(MouseEvent e) { }

    /// <summary>
    /// With focus, the focused control and then its ancestors get KeyDown until one handles it;
    /// without focus the event is offered to the tree below this control.
    /// </summary>
    public void ProcessKeyDown(ControlKey key, bool shift, bool control, bool alt)
    {
        PruneDisposedInputState();
        var args = new KeyEvent { Key = key, Shift = shift, Control = control, Alt = alt };
        if (FocusedControl == null)
        {
            // Unfocused shortcuts still belong to containers. Traverse only
            // live visible leaves, topmost first, through the existing tree.
            TryHandleAmbientKeyDown(args);
            return;
        }
        var current = FocusedControl;
        while (current != null && !args.Handled)
        {
            if (current.IsDisposed) break;
            var parent = current.Parent;
            current.KeyDown.OnNext(args);
            current = parent?.IsDisposed == true ? null : parent;
        }
    }

    /// <summary>
    /// Text goes only to the focused control, without bubbling; without focus it is offered to the
    /// tree below this control.
    /// </summary>
    public void ProcessTextInput(string text)
    {
        PruneDisposedInputState();
        if (FocusedControl == null)
        {
            TryHandleAmbientTextInput(text);
            return;
        }
        FocusedControl.TextInput.OnNext(text);
    }

    /// <summary>
    /// Offers an unfocused key event to direct children from front to back.
    /// </summary>
    public virtual bool TryHandleAmbientKeyDown(KeyEvent e)
    {
        // Offers the event to children from the last to the first; the base control never handles
        // it itself, so a subclass override must set Handled or return true.
        if (e.Handled || !Visible || IsDisposed) return e.Handled;
        for (int index = Children.Count - 1; index >= 0; index--)
        {
            if (Children[index].TryHandleAmbientKeyDown(e)) return true;
        }
        return e.Handled;
    }

    /// <summary>
    /// Offers unfocused text input to direct children from front to back.
    /// </summary>
    public virtual bool TryHandleAmbientTextInput(string text)
    {
        // Same order as the key version; with no Handled flag, only a true return from an override
        // stops the search.
        if (!Visible || IsDisposed) return false;
        for (int index = Children.Count - 1; index >= 0; index--)
        {
            if (Children[index].TryHandleAmbientTextInput(text)) return true;
        }
        return false;
    }

    public SizeF DesiredSize { get; protected set; } = SizeF.Empty;
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }

    /// <summary>
    /// The base control wants no space; invisible controls also report empty.
    /// </summary>
    public virtual void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }
        DesiredSize = SizeF.Empty;
    }
    /// <summary>
    /// Invisible controls keep their previous Bounds.
    /// </summary>
    public virtual void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;
        Bounds = finalRect;
    }
    public virtual void AddChild(Control child)
    {
        InsertChild(Children.Count, child);
    }

    /// <summary>
    /// Does not detach the child from a previous parent. Redraw, animation and region handlers are
    /// always pushed, even null ones; layout, cursor and asset-drag handlers only when this control
    /// has them. An index outside the list throws from List.Insert.
    /// </summary>
    public void InsertChild(int index, Control child)
    {
        Children.Insert(index, child);
        child.SetParent(this);
        child.PropagateAnimationHandlers(NeedsRedraw, NeedsAnimation);
        child.PropagateDirtyRegionHandler(NeedsRedrawRect);
        if (NeedsLayout != null) child.PropagateNeedsLayout(NeedsLayout);
        if (CursorChanged != null) child.PropagateCursorChanged(CursorChanged);
        if (AssetDragStarted != null) child.PropagateAssetDragStarted(AssetDragStarted);
        MarkDirty();
    }

    /// <summary>
    /// Follows Parent links to the topmost control, which may be this one.
    /// </summary>
    protected Control GetRoot()
    {
        var root = this;
        while (root.Parent != null) root = root.Parent;
        return root;
    }

    /// <summary>
    /// Adds each Bounds offset up to, but not including, the topmost control's Bounds; under a
    /// Panel it also adds the shadow padding and subtracts the vertical scroll. Example: a child at
    /// (10, 5) in a panel with shadow 4 and scroll 20, the panel at (100, 50) under a root, gives
    /// (114, 39).
    /// </summary>
    public PointF GetVisualPosition(PointF localPosition = default)
    {
        float x = localPosition.X;
        float y = localPosition.Y;

        var current = this;
        while (current.Parent != null)
        {
            x += current.Bounds.X;
            y += current.Bounds.Y;

            if (current.Parent is Panel panel)
            {
                var shadow = panel.GetShadowPadding();
                x += shadow.Left;
                y += shadow.Top;
                y -= panel.VerticalScrollOffset;
            }

            current = current.Parent;
        }

        return new PointF(x, y);
    }

    /// <summary>
    /// Returns an offset from the anchor's top-left; only its width and height are used. External
    /// placement puts content outside the anchor edge, otherwise inside against it. Example: anchor
    /// 120x30, content 200x100, external without shadow: BottomLeft gives (-200, 30), TopCenter
    /// (-40, -100), BottomLeftAlignedBelow (0, 30).
    /// </summary>
    public static PointF GetAnchoredPosition(RectangleF anchorBounds, SizeF contentSize, Anchor anchor, bool externalPopup = true, Padding shadowPadding = default)
    {
        float x = 0, y = 0;

        switch (anchor)
        {
            case Anchor.TopLeft:
            case Anchor.BottomLeft:
            case Anchor.Left:
                {
                    // For external left anchors the shadow widths are added back, so the content
                    // moves right by its shadow and overlaps the anchor by that amount.
                    float gap = externalPopup ? shadowPadding.Right + shadowPadding.Left : 0f;
                    x = externalPopup ? -contentSize.Width + gap : 0;
                    break;
                }
            case Anchor.TopRight:
            case Anchor.BottomRight:
            case Anchor.Right:
                x = externalPopup ? anchorBounds.Width : anchorBounds.Width - contentSize.Width;
                break;
            case Anchor.TopCenter:
            case Anchor.BottomCenter:
                x = anchorBounds.Width / 2 - contentSize.Width / 2;
                break;
            default:
                x = 0;
                break;
        }

        switch (anchor)
        {
            case Anchor.TopLeft:
            case Anchor.TopCenter:
            case Anchor.TopRight:
                y = externalPopup ? -contentSize.Height : 0;
                break;
            case Anchor.BottomLeft:
            case Anchor.BottomCenter:
            case Anchor.BottomRight:
            case Anchor.BottomLeftAlignedBelow:
                y = externalPopup ? anchorBounds.Height : anchorBounds.Height - contentSize.Height;
                break;
            case Anchor.Right:
            case Anchor.Left:
                y = anchorBounds.Height / 2 - contentSize.Height / 2;
                break;
            default:
                y = 0;
                break;
        }
        return new PointF(x, y);
    }

    /// <summary>
    /// The point is relative to this control's own origin, and the bounds are half-open. Children
    /// are tried from last to first, so later children win where they overlap, and the control
    /// returns itself when no child contains the point. This base version subtracts only each
    /// child's Bounds offset, without Panel shadow padding or scroll.
    /// </summary>
    protected internal virtual Control? HitTest(PointF localPoint)
    {
        // Disposed controls are retained only briefly by stale subscribers or
        // orphaned collections. They have no on-screen area and must not route
        // pointer or keyboard events, even when their ancestry remains attached.
        if (IsDisposed || !Visible) return null;
        if (localPoint.X < 0 || localPoint.X >= Bounds.Width ||
            localPoint.Y < 0 || localPoint.Y >= Bounds.Height) return null;

        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var child = Children[i];
            var childLocal = new PointF(localPoint.X - child.Bounds.X, localPoint.Y - child.Bounds.Y);
            var res = child.HitTest(childLocal);
            if (res != null) return res;
        }

        return this;
    }

    /// <summary>
    /// Public entry to the protected internal hit test.
    /// </summary>
    public Control? HitTestDeep(PointF localPoint)
    {
        return HitTest(localPoint);
    }

    /// <summary>
    /// Inverse of ToGlobal: converts root coordinates into this control's local ones, undoing
    /// Bounds offsets, Panel shadow padding and scroll.
    /// </summary>
    public PointF ToLocal(PointF globalPoint)
    {
        var local = globalPoint;
        var current = this;
        while (current.Parent != null)
        {
            local = new PointF(local.X - current.Bounds.X, local.Y - current.Bounds.Y);

            if (current.Parent is Panel panel)
            {
                var shadow = panel.GetShadowPadding();
                local = new PointF(local.X - shadow.Left, local.Y - shadow.Top + panel.VerticalScrollOffset);
            }

            current = current.Parent;
        }
        return local;
    }

    /// <summary>
    /// Same transform as GetVisualPosition.
    /// </summary>
    public PointF ToGlobal(PointF localPoint)
    {
        var global = localPoint;
        var current = this;
        while (current.Parent != null)
        {
            global = new PointF(global.X + current.Bounds.X, global.Y + current.Bounds.Y);

            if (current.Parent is Panel panel)
            {
                var shadow = panel.GetShadowPadding();
                global = new PointF(global.X + shadow.Left, global.Y + shadow.Top - panel.VerticalScrollOffset);
            }

            current = current.Parent;
        }
        return global;
    }

    /// <summary>
    /// Zero by default; GetVisualPosition, ToLocal and ToGlobal use a Panel parent's value, and
    /// ShowDropDown uses the drop-down's value.
    /// </summary>
    public virtual Padding GetShadowPadding() => new Padding(0);

    /// <summary>
    /// This control's own subscribers see the request first, then each ancestor in turn until one
    /// sets Handled on the shared arguments.
    /// </summary>
    protected virtual void RaisePopupRequested(PopupRequestEventArgs args)
    {
        PopupRequested?.Invoke(this, args);
        if (!args.Handled && Parent != null)
        {
            Parent.RaisePopupRequested(args);
        }
    }

    protected virtual void RaisePopupHideRequested(PopupHideRequestEventArgs args)
    {
        PopupHideRequested?.Invoke(this, args);
        if (!args.Handled && Parent != null)
        {
            Parent.RaisePopupHideRequested(args);
        }
    }
    /// <summary>
    /// Skipped when there is no parent or the control is hidden. The old rectangle is found by
    /// moving the new visual position back by the change in Bounds. Example: moving from (10, 10)
    /// to (30, 10) with size 50x20 and visual position (130, 60) marks (110, 60, 70, 20), grown by
    /// 2 on each side to (108, 58, 74, 24).
    /// </summary>
    private void MarkMovedBoundsDirty(RectangleF previous, RectangleF current)
    {
        // A control that moves needs the vacated area repainted as well as
        // the area it now covers.
        if (Parent == null || !Visible) return;
        bool previousUsable = previous is { Width: > 0, Height: > 0 };
        bool currentUsable = current is { Width: > 0, Height: > 0 };
        if (!previousUsable && !currentUsable) return;
        var visual = GetVisualPosition(PointF.Empty);
        var dirty = RectangleF.Empty;
        if (currentUsable)
            dirty = new RectangleF(visual.X, visual.Y, current.Width, current.Height);
        if (previousUsable)
        {
            var old = new RectangleF(visual.X - (current.X - previous.X), visual.Y - (current.Y - previous.Y), previous.Width, previous.Height);
            dirty = dirty.IsEmpty ? old : RectangleF.Union(dirty, old);
        }
        if (float.IsNaN(dirty.X) || float.IsNaN(dirty.Y) || float.IsNaN(dirty.Width) || float.IsNaN(dirty.Height)) return;
        dirty.Inflate(2, 2);
        MarkDirty(dirty);
    }
}
