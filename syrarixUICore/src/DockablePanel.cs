#nullable disable

using System;
using System.Drawing;
using System.Reactive.Linq;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core;

/// <summary>
/// Edge/free window that hosts a focused editor. Dock edges dominate HUD space;
/// the panel becomes drawer-narrow with <c>X</c> to close. Party and text can
/// moor as neighbours in the same dock band.
/// </summary>
public class DockablePanel : StackPanel
{
    public string PanelId { get; }

    public const float DefaultFreeWidth = 280f;
    public const float DefaultFreeHeight = 160f;
    public const float MinDockThickness = 100f;
    public const float MaxDockThickness = 960f;
    public const float MinFreeWidth = 280f;
    public const float MinFreeHeight = 200f;
    public const float MaxFreeWidth = 1600f;
    public const float MaxFreeHeight = 1200f;

    private enum Interaction { None, Move, Resize }

    private const float DockZonePx = 100f;
    private const float ResizeGripPx = 8f;
    private const float FreeResizeCornerPx = 16f;
    private const int FreeResizeLeft = 1;
    private const int FreeResizeRight = 2;
    private const int FreeResizeTop = 4;
    private const int FreeResizeBottom = 8;
    private const float LayoutAnimDuration = 0.22f;
    private const float ButtonMorphMinDuration = 0.22f;
    private const float ButtonMorphMaxDuration = 0.32f;
    private const float ButtonMorphReferenceTravel = 720f;
    private const float ButtonMorphFarTravel = 3600f;

    private readonly StackPanel _header;
    private readonly Label _titleLabel;
    /// <summary>
    /// SVG vector so it tints to <see cref="ColorKey.IconColor"/> like every
    /// other UI glyph.
    /// </summary>
    private readonly Icon _closeIcon;
    private readonly Button _closeButton;
    private Control _headerAccessory;
    private Control _body;

    private Interaction _interaction = Interaction.None;
    private float _grabFracX;
    private float _grabFracY;
    private float _resizeStartThickness;
    private float _resizeStartPointer;
    private int _freeResizeEdges;
    private PointF _resizeStartOrigin;
    private float _resizeStartWidth;
    private float _resizeStartHeight;
    private PointF _resizeStartCursor;
    private bool _isNestedArea;
    private bool _layoutAnimating;
    private float _layoutAnimT;
    private RectangleF _layoutAnimFrom = RectangleF.Empty;
    private RectangleF _layoutAnimTo = RectangleF.Empty;
    private float _layoutAnimDuration = LayoutAnimDuration;
    private bool _layoutAnimDurationLocked;
    /// <summary>
    /// Bounding logical size captured from measured children. While an animation is
    /// active, we lay out children once at this size and scale the Bounds morph into
    /// <see cref="ResolveArrangedRect"/> — avoids re-driven sidebar/area relayout
    /// closing and reopening disclosure inside the dock.
    /// </summary>
    private SizeF _morphLayoutSize;
    private bool _morphChildrenArranged;
    private ControlBitmapCache _morphCache;
    private bool _buttonMorph;
    private bool _buttonMorphRevealOnComplete;
    private bool _suppressDropForCurrentMove;
    private PointF? _lastMappedHudCursor;
    private bool _ignoreCaptureLost;

    /// <summary>
    /// Maps host surface coordinates into HUD overlay space. The free layer may live
    /// beside the HUD instead of inside it, so the shell injects a shared mapper
    /// when drag/resize crosses those coordinate spaces.
    /// </summary>
    public Func<PointF, PointF?> MapScreenPointToHudOverlay { get; set; }

    /// <summary>
    /// Shell supplies the largest thickness allowed by its registered maximum
    /// dimension, e.g. a 50% runner widget ratio. Ownership stays outside the
    /// panel; the panel only clamps its drag value.
    /// </summary>
    public Func<float> ResolveMaxDockThickness { get; set; }

    /// <summary>When true, a press anywhere on the panel body starts a move drag,
    /// not only a press on the header.</summary>
    public bool AllowBodyDrag { get; set; }

    /// <summary>
    /// Whether async download/load callbacks should keep mutating this panel's
    /// virtual model. Shells that retain hidden dock/free-form models across
    /// desktop and mobile layouts return <c>true</c> for panels that must ignore
    /// progress while hidden; ephemeral typed-window shells leave the default.
    /// </summary>
    public bool KeepAlive { get; set; }

    /// <summary>
    /// Top-left of <see cref="DockThickness"/> tall / <see cref="FreeWidth"/> wide
    /// in free-placement mode, in host window coordinates. Releasing the panel
    /// preserves this point — only the host-header grab fraction is converted
    /// into it, so the panel's top-left never grabs onto the cursor. See
    /// <see cref="Bounds"/> for the actual window placement after commit/merge;
    /// <see cref="FreeOrigin"/> is only sampled while the panel is still in
    /// arbitrary-placement mode.
    /// </summary>
    public PointF FreeOrigin { get; set; }

    /// <summary>
    /// Last raw HUD-space cursor, last valid overlay collider hit when the shell
    /// maps drags into HUD space, or from-mouse drag start. Used as fallback and
    /// for free-origin grab math.
    /// </summary>
    public PointF? LastMappedHudCursor => _lastMappedHudCursor;

    /// <summary>Dock band the window currently restores to. Edge drops update
    /// this and animate bounds; <see cref="PlaceholderDock.Free"/> keeps fling / merge /
    /// undock behaviour unchanged.</summary>
    public PlaceholderDock Dock { get; set; } = PlaceholderDock.Free;

    /// <summary>
    /// Paint priority between edge-docked host panels. Higher values sacrifice lower
    /// first; ties alternate by this display order, Doom-style.
    /// </summary>
    public int DockStackOrder { get; set; }

    /// <summary>When true, this panel lives inside a <see cref="DockHostPanel"/> area.</summary>
    public bool IsNestedArea
    {
        get => _isNestedArea;
        set
        {
            if (_isNestedArea == value) return;
            _isNestedArea = value;
            UpdateWindowingChrome();
        }
    }

    /// <summary>Free width for nested areas. Dock edge thickness lives in <see cref="DockThickness"/>.</summary>
    public float FreeWidth { get; set; } = DefaultFreeWidth;

    /// <summary>Free height for nested areas; aliases the docked <see cref="DockThickness"/>.</summary>
    public float FreeHeight { get; set; } = DefaultFreeHeight;

    /// <summary>
    /// Fitted content size filled by the demand-measured shell. Resize grips clamp
    /// to this so content stays complete; dock rails explicitly override it.
    /// </summary>
    public SizeF MinimumFreeSize { get; set; }
        = new SizeF(MinFreeWidth, MinFreeHeight);

    /// <summary>Width (left/right) or height (top/bottom) of the panel while docked to an edge.</summary>
    public float DockThickness { get; set; } = 160f;

    /// <summary>True while the app should let dock edges reject this area before
    /// drop targeting. Transient preview/drag states must remain eligible.</summary>
    public bool IsDragging => _interaction != Interaction.None;
    public bool IsMoveDragging => _interaction == Interaction.Move;
    public DockDropTarget PreviewDrop => _previewDrop;
    public bool IsLayoutAnimating => _layoutAnimating;

    /// <summary>True only for stretching / launching transitions framed to the button.</summary>
    public bool IsButtonMorphing => _buttonMorph;

    public float LayoutAnimEasedProgress =>
        Helpers.ApplyEasing(Math.Clamp(_layoutAnimT, 0f, 1f), EasingType.EaseOutCubic);

    private bool IsButtonMorphCompositing => _buttonMorph && _layoutAnimating;

    /// <summary>Cross-edge preview; free origin stays untouched until release.</summary>
    private DockDropTarget _previewDrop = DockDropTarget.None;

    public event Action CloseRequested;
    public event Action PlacementChanged;
    public event Action<bool> DragStateChanged;
    public event Func<DockablePanel, PointF, PointF?, SizeF, DockDropTarget> ResolveDropTarget;
    public event Action<DockablePanel> ExtractFromHostRequested;
    public event Action<DockablePanel, DockDropTarget> CommitDropRequested;
    public event Action LayoutTransitionCompleted;

    public DockablePanel(string panelId, string title)
    {
        PanelId = panelId ?? throw new ArgumentNullException(nameof(panelId));

        Orientation = Orientation.Vertical;
        Spacing = 6;
        Padding = new Padding(8);
        BackgroundColor = StyleManager.GetColor(ColorKey.PanelBackground);
        CornerRadius = 6;
        EnableDropShadow = true;
        FixedWidth = FreeWidth;
        FixedHeight = FreeHeight;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        _header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ChildAlignment = LayoutAlignment.Center
        };

        _titleLabel = new Label(title)
        {
            Font = LabelFont.Header2,
            IsEditable = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

        // SVG must tint to the current IconColor like every other glyph.
        _closeIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Xmark_Circle.svg");
        _closeIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        _closeIcon.FixedWidth = 14;
        _closeIcon.FixedHeight = 14;

        // Close button shows only the glyph — no pill chrome. 22×22 outer button
        // with 3px padding around the 14×14 icon.
        _closeButton = new Button(_closeIcon)
        {
            FixedWidth = 22,
            FixedHeight = 22,
            Padding = new Padding(3),
            OffColor = SkiaSharp.SKColors.Transparent,
            TooltipText = "Close",
            TooltipAnchor = Anchor.TopCenter,
            TooltipOffset = new SizeF(0, -5)
        };

        _closeButton.Clicked
            .Subscribe(_ =>
            {
                _closeButton.CloseActivePopups();
                CloseRequested?.Invoke();
            });

        _header.AddChild(_titleLabel);
        _header.AddChild(_closeButton);
        AddChild(_header);

        StyleManager.ColorChanged += OnThemeColorChanged;

        // Pointer input needs the hooks.
        MouseDown.Subscribe(OnPointerDown);
        MouseMove.Subscribe(OnPointerMove);
        MouseUp.Subscribe(OnPointerUp);
        MouseLeave.Subscribe(_ =>
        {
            if (_interaction == Interaction.None)
                CursorChanged?.Invoke(CursorType.Default);
        });
    }

    /// <summary>Dock used for layout: preview target while dragging edges, else <see cref="Dock"/>.</summary>
    public PlaceholderDock EffectiveDock =>
        _previewDrop.Kind == DockDropKind.EdgeStack ? _previewDrop.Edge : Dock;

    public float GetLayoutThickness() => DockThickness;

    public string Title
    {
        get => _titleLabel.Text;
        set => _titleLabel.Text = value;
    }

    /// <summary>
    /// Gap between the panel's left edge and the start of the title text — becomes
    /// the left edge of the bookmark tab when this panel lives docked in a runner.
    /// </summary>
    public float TitleLeftInset
    {
        get => _titleLabel.Padding.Left;
        set
        {
            var p = _titleLabel.Padding;
            if (Math.Abs(p.Left - value) < 0.1f) return;
            _titleLabel.Padding = new Padding(value, p.Top, p.Right, p.Bottom);
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    /// <summary>
    /// Distance from the panel's right edge to the right edge of the close glyph's
    /// visible content — becomes the right edge of the bookmark tab. Includes both
    /// the close button's padding and the glyph's transparent inset so the
    /// reserved width matches the glyph's actual pixels.
    /// </summary>
    public float CloseGlyphRightInset
    {
        get
        {
            var buttonPad = _closeButton.Padding.Right;
            // The fixed ratio of transparent inset on the glyph's right side. With a 22px button
            // and 3px padding, this is 3 + 16 × 0.236 ≈ 6.78px.
            const float svgRightInsetRatio = 0.2361111f;
            var glyphWidthLocal = _closeButton.FixedWidth.Value
                                  - _closeButton.Padding.Left
                                  - _closeButton.Padding.Right;
            return buttonPad + glyphWidthLocal * svgRightInsetRatio;
        }
    }

    /// <summary>
    /// Padding around the title and close glyph presses.
    /// </summary>
    public Padding HeaderPadding
    {
        get => _header.Padding;
        set
        {
            _header.Padding = value;
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    /// <summary>Optional control pinned to the header's right, before [X]. Used
    /// by the runner dock to drop the [< T>] reveal toggle into the otherwise
    /// empty top strip — matches the bookmark tongue's two-affordance layout.</summary>
    public void SetHeaderAccessory(Control accessory)
    {
        // Setting the same accessory again is a no-op. Passing null removes the current accessory
        // and gives the title its full stretch back.
        if (ReferenceEquals(_headerAccessory, accessory)) return;
        if (_headerAccessory != null)
        {
            _header.Children.Remove(_headerAccessory);
            _headerAccessory.SetParent(null);
            _headerAccessory = null;
        }
        // Title gets the leftover room so the accessory hugs the close X.
        _titleLabel.HorizontalAlignment = accessory == null
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Left;
        if (accessory != null)
        {
            // The accessory is detached from its previous parent first, so it never belongs to two
            // parents at once.
            if (accessory.Parent != null)
            {
                accessory.Parent.Children.Remove(accessory);
                accessory.SetParent(null);
            }
            _headerAccessory = accessory;
            accessory.HorizontalAlignment = HorizontalAlignment.Stretch;
            accessory.VerticalAlignment = VerticalAlignment.Center;
            // The accessory goes just before the close button; if the close button is not found,
            // it goes at the end.
            var closeIdx = _header.Children.IndexOf(_closeButton);
            _header.InsertChild(closeIdx < 0 ? _header.Children.Count : closeIdx, accessory);
        }
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    public void SetContent(Control content)
    {
        // The old body is detached before the new one is added. A null body leaves only the
        // header.
        if (ReferenceEquals(_body, content))
            return;

        if (_body != null)
        {
            Children.Remove(_body);
            _body.SetParent(null);
        }

        _body = content;
        if (_body == null)
            return;

        _body.HorizontalAlignment = HorizontalAlignment.Stretch;
        _body.VerticalAlignment = VerticalAlignment.Stretch;
        AddChild(_body);
    }

    public virtual void RefreshDockHint() { }

    /// <summary>Clears any cross-edge drop preview without ending a drag. Shell
    /// calls this when the overlay is detached so chrome/hints/labels don't
    /// stay rendered during the exit slide and out of the host panel.</summary>
    public void ClearPreviewDrop()
    {
        _previewDrop = DockDropTarget.None;
        UpdateWindowingChrome();
        Opacity = 1f;
        RefreshDockHint();
    }

    public override void Measure(SizeF availableSize)
    {
        // While compositing a button morph, children are measured at the fixed morph size, not at
        // the animating size, so their layout matches the cached snapshot.
        if (IsButtonMorphCompositing)
        {
            var morphSize = MorphLayoutSize;
            if (morphSize.Width > 1f && morphSize.Height > 1f)
                base.Measure(morphSize);
            else
                base.Measure(availableSize);
        }
        else
        {
            base.Measure(availableSize);
        }

        // The panel always reports the full available size as desired; when that size is not
        // finite and positive, it falls back to the free width and height.
        if (IsFinitePositive(availableSize.Width) && IsFinitePositive(availableSize.Height))
            DesiredSize = availableSize;
        else
            DesiredSize = new SizeF(FreeWidth, FreeHeight);
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!IsButtonMorphCompositing)
        {
            base.Arrange(finalRect);
            return;
        }

        var morphSize = MorphLayoutSize;
        if (morphSize.Width <= 1f || morphSize.Height <= 1f)
        {
            base.Arrange(finalRect);
            return;
        }

        // Children are arranged only once per morph, at the morph layout size anchored at
        // finalRect's origin. Later frames change only Bounds, so the content is scaled instead of
        // reflowed each frame.
        if (!_morphChildrenArranged)
        {
            base.Arrange(new RectangleF(finalRect.X, finalRect.Y, morphSize.Width, morphSize.Height));
            _morphChildrenArranged = true;
        }
        // Bounds is taken straight from finalRect without arranging children; Draw then stretches
        // the cached snapshot into it.
        Bounds = finalRect;
    }

    /// <summary>
    /// Shell hook for per-frame scaling. Never arranges children into
    /// <paramref name="target"/> — unfolding taskbar buttons must not reflow the
    /// sidebar, sliders, or area content inside the dock.
    /// </summary>
    public RectangleF ResolveArrangedRect(RectangleF target)
    {
        _layoutAnimTo = target;
        // The target size and the start size both feed the single child layout size, so children
        // are arranged once at the larger of the two and only the bitmap scales.
        ConsiderMorphLayout(target.Size);
        ConsiderMorphLayout(_layoutAnimFrom.Size);

        // The duration is fixed once per morph, on the first call with a usable target, so a
        // target that moves later in the animation cannot stretch or shrink a tween already
        // running. ClearMorphSnapshot unlocks it again.
        if (_buttonMorph && !_layoutAnimDurationLocked && target.Width > 1f && target.Height > 1f)
        {
            _layoutAnimDuration = ComputeButtonMorphDuration(_layoutAnimFrom, target);
            _layoutAnimDurationLocked = true;
        }

        if (!_layoutAnimating)
            return target;

        var eased = Helpers.ApplyEasing(Math.Clamp(_layoutAnimT, 0f, 1f), EasingType.EaseOutCubic);
        return LerpRect(_layoutAnimFrom, target, eased);
    }

    /// <summary>
    /// One-shot pop for taskbar unfold: scale header chrome during layout, then
    /// reveal content on complete.
    /// </summary>
    public void ArmButtonMorph(bool revealContentOnComplete)
    {
        _buttonMorph = true;
        _buttonMorphRevealOnComplete = revealContentOnComplete;
        _layoutAnimT = 0f;
        _morphChildrenArranged = false;
        _morphLayoutSize = SizeF.Empty;
        _morphCache?.Invalidate();
        UpdateWindowingChrome();
        MarkDirty();
    }

    /// <summary>
    /// Resampled <see cref="FreeOrigin"/> for a HUD-space cursor while the move drag
    /// is active. Keeps the header grab point glued to the cursor so release
    /// commits in place — no residual jump.
    /// </summary>
    public PointF FreeOriginForHudCursor(PointF hudCursor) =>
        new(
            hudCursor.X - _grabFracX * FreeWidth,
            hudCursor.Y - _grabFracY * FreeHeight);

    /// <summary>
    /// Board drag handler calls this once per drag, after free tear-away, to hide
    /// dock chrome while the window is airborne.
    /// </summary>
    public void SuppressDropTargetsForCurrentMove()
    {
        _suppressDropForCurrentMove = true;
        ClearPreviewDrop();
    }

    public void BeginIgnoreCaptureLost() => _ignoreCaptureLost = true;
    public void EndIgnoreCaptureLost() => _ignoreCaptureLost = false;

    /// <summary>
    /// Snap <see cref="FreeOrigin"/> so the current grab fraction on the visible
    /// bounds aligns with <paramref name="hudCursor"/>.
    /// </summary>
    public void SnapFreeOriginToHudCursor(PointF hudCursor)
    {
        _lastMappedHudCursor = hudCursor;
        FreeOrigin = FreeOriginForHudCursor(hudCursor);
    }

    /// <summary>Move-drag calls this. Prefer the injected
    /// collider-aware mapper; it ignores dock panels and out-of-bounds gaps.</summary>
    private bool TrySetFreeOriginFromScreen(MouseEvent e)
    {
        if (!e.HasScreenLocation || MapScreenPointToHudOverlay == null)
            return false;
        var mapped = MapScreenPointToHudOverlay(e.ScreenLocation);
        if (!mapped.HasValue) return false;
        SnapFreeOriginToHudCursor(mapped.Value);
        return true;
    }

    protected override void OnMouseCaptureLost()
    {
        // Runner dock drives panel motion through an overlay origin-move event —
        // some backends emit a stray CaptureLost mid-drag that would otherwise
        // null _interaction and freeze drops / restore until mouse-up.
        if (_ignoreCaptureLost)
            return;

        // Resets the same drag state as a pointer-up, but commits no drop and clears any preview.
        if (_interaction != Interaction.None)
        {
            var wasMove = _interaction == Interaction.Move;
            _interaction = Interaction.None;
            _freeResizeEdges = 0;
            _suppressDropForCurrentMove = false;
            Opacity = 1f;
            _previewDrop = DockDropTarget.None;
            UpdateWindowingChrome();
            CursorChanged?.Invoke(CursorType.Default);
            RefreshDockHint();
            if (wasMove) DragStateChanged?.Invoke(false);
            PlacementChanged?.Invoke();
        }
        base.OnMouseCaptureLost();
    }

    public void StartLayoutTransition()
    {
        BeginLayoutAnimationFromCurrentBounds();
    }

    public void StartLayoutTransitionFrom(RectangleF fromRect)
    {
        // Rects of 1px or less on either axis are ignored, so a panel that has never been laid out
        // does not animate from an empty rect.
        if (fromRect.Width <= 1f || fromRect.Height <= 1f) return;
        _layoutAnimFrom = fromRect;
        _layoutAnimT = 0f;
        _layoutAnimating = true;
        _layoutAnimDuration = LayoutAnimDuration;
        _layoutAnimDurationLocked = false;
        _morphChildrenArranged = false;
        ConsiderMorphLayout(fromRect.Size);
        // Bounds is set to the start rect right away, so the first frame draws at the old
        // placement rather than the new one.
        Bounds = fromRect;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    public void CompleteLayoutTransition()
    {
        // An early finish jumps to t = 1. The shell's next ResolveArrangedRect call then returns
        // the target rect directly, because _layoutAnimating is false.
        if (_layoutAnimating)
        {
            _layoutAnimT = 1f;
            _layoutAnimating = false;
            AnimationManager.Unregister(this);
            FinishLayoutMorph(naturalComplete: false);
        }
        else if (_buttonMorph)
        {
            // This handles a button morph that was armed while no bounds tween was running; it
            // gets the same reveal-or-keep-hidden rule as FinishLayoutMorph.
            var preserveHidden = _buttonMorph && !_buttonMorphRevealOnComplete;
            _buttonMorph = false;
            _buttonMorphRevealOnComplete = false;
            ClearMorphSnapshot();
            SetContentChromeVisible(!preserveHidden);
            UpdateWindowingChrome();
        }
    }

    /// <summary>
    /// Final opacity pass after a morph whose <c>revealContentOnComplete == false</c>
    /// hid the header + body. Called by the shell once the dock button region
    /// has faded back in, so chrome reappears alongside the otherwise-restored
    /// button strip.
    /// </summary>
    public void ShowContentChrome()
    {
        SetContentChromeVisible(true);
        UpdateWindowingChrome();
        MarkDirty();
    }

    public override bool UpdateAnimation(float deltaTime)
    {
        var childrenAnimating = base.UpdateAnimation(deltaTime);
        var morphing = false;
        if (_layoutAnimating)
        {
            // Progress advances by elapsed time over the duration. The 0.01s floor keeps a zero
            // duration from dividing by zero; for example, 0.016s over 0.22s is about 7% per
            // frame.
            _layoutAnimT += deltaTime / Math.Max(0.01f, _layoutAnimDuration);
            if (_layoutAnimT >= 1f)
            {
                _layoutAnimT = 1f;
                _layoutAnimating = false;
                FinishLayoutMorph(naturalComplete: true);
                // Returns true on the finishing frame so the animation system gives the final
                // state one more pass.
                return true;
            }
            morphing = true;
            PlacementChanged?.Invoke();
            MarkDirty();
            NeedsRedraw?.Invoke();
        }
        return childrenAnimating || morphing;
    }

    private void BeginLayoutAnimationFromCurrentBounds()
    {
        if (Bounds.Width <= 1f || Bounds.Height <= 1f) return;
        StartLayoutTransitionFrom(Bounds);
    }

    private static bool IsFinitePositive(float v) =>
        !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f;

    protected string BuildHintText()
    {
        if (_previewDrop.Kind == DockDropKind.MergeAreas)
        {
            if (_previewDrop.Surface != DockDropSurface.Main)
                return "Release to split area (merge into panel)";
            return "Release to stack into Main panel";
        }
        if (_previewDrop.Kind == DockDropKind.EdgeStack)
        {
            var edge = _previewDrop.Edge.ToString().ToLowerInvariant();
            if (_previewDrop.Surface != DockDropSurface.Main)
                return $"Release to dock {edge}";
            return $"Release to dock on Main ({edge})";
        }
        if (IsNestedArea)
            return "Drag to undock · areas share this strip";
        return Dock switch
        {
            PlaceholderDock.Free => "Drag header to move · drag edges to resize · drop on HUD edges to dock",
            PlaceholderDock.Bottom => "Docked bottom · drag free edge to resize · drag body to undock",
            PlaceholderDock.Top => "Docked top · drag free edge to resize · drag body to undock",
            PlaceholderDock.Left => "Docked left · drag free edge to resize · drag body to undock",
            PlaceholderDock.Right => "Docked right · drag free edge to resize · drag body to undock",
            _ => "Drag to move"
        };
    }

    private void OnPointerDown(MouseEvent e)
    {
        if (e.Button != MouseButton.Left || e.Handled) return;

        var local = e.Location;
        // Presses on the close button or on an interactive accessory are left to those controls
        // and never start a drag.
        if (ShouldIgnoreHeaderDrag(Control.LastMouseDownTarget) || IsOnCloseButton(local)) return;

        // Free windows have no dock-thickness grip, so edge/corner pulls resize
        // the floating rectangle itself. Strips keep the original single grip.
        if (!IsNestedArea && Dock == PlaceholderDock.Free && _previewDrop.Kind == DockDropKind.None)
        {
            var freeEdges = GetFreeResizeEdges(local);
            if (freeEdges != 0)
            {
                _interaction = Interaction.Resize;
                _freeResizeEdges = freeEdges;
                _resizeStartOrigin = FreeOrigin;
                _resizeStartWidth = Math.Max(1f, FreeWidth);
                _resizeStartHeight = Math.Max(1f, FreeHeight);
                _resizeStartCursor = GetHudOrGlobalCursor(e);
                // The tween is finished so the resize starts from the final free placement, not
                // from an in-between animated rect.
                CompleteLayoutTransition();
                CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        if (Dock != PlaceholderDock.Free && _previewDrop.Kind == DockDropKind.None
            && IsOnResizeGrip(local))
        {
            _interaction = Interaction.Resize;
            _resizeStartThickness = DockThickness;
            _resizeStartPointer = GetResizePointer(e);
            CaptureMouse();
            e.Handled = true;
            return;
        }
        if (!AllowBodyDrag && !IsOnHeader(local)) return;

        // Any running tween is finished before the grab fraction is read from Bounds; otherwise
        // the fraction would come from a mid-animation rect.
        CompleteLayoutTransition();
        _interaction = Interaction.Move;
        var boundsW = Math.Max(1f, Bounds.Width);
        var boundsH = Math.Max(1f, Bounds.Height);
        // The grab point is stored as a 0..1 fraction of the bounds, so it keeps working when the
        // size changes. For example, a press at x = 70 on a 280-wide panel gives 0.25, and 0.25 of
        // a 400-wide undocked panel puts the cursor at x = 100.
        _grabFracX = Math.Clamp(local.X / boundsW, 0f, 1f);
        _grabFracY = Math.Clamp(local.Y / boundsH, 0f, 1f);
        if (!IsNestedArea)
            TrySetFreeOriginFromScreen(e);

        CaptureMouse();
        e.Handled = true;
        DragStateChanged?.Invoke(true);
    }

    private void OnPointerMove(MouseEvent e)
    {
        if (_interaction == Interaction.None)
        {
            UpdateHoverCursor(e.Location);
            return;
        }

        if (_interaction == Interaction.Resize)
        {
            HandleResizeMove(e);
            e.Handled = true;
            return;
        }

        // A nested area first places itself at the cursor and asks the host to pull it out. The
        // shared free-origin update below then runs again, after the extraction.
        if (IsNestedArea)
        {
            if (!TrySetFreeOriginFromScreen(e))
            {
                var cursor = ToGlobal(e.Location);
                FreeOrigin = new PointF(
                    cursor.X - _grabFracX * FreeWidth,
                    cursor.Y - _grabFracY * FreeHeight);
                Bounds = new RectangleF(FreeOrigin.X, FreeOrigin.Y, FreeWidth, FreeHeight);
            }
            ExtractFromHostRequested?.Invoke(this);
        }

        if (!TrySetFreeOriginFromScreen(e))
        {
            var cur = ToGlobal(e.Location);
            FreeOrigin = new PointF(
                cur.X - _grabFracX * FreeWidth,
                cur.Y - _grabFracY * FreeHeight);
        }

        // Dragging a header restores the panel to the HUD free layer, preserving
        // the grab-fraction convention above.
        if (!IsNestedArea && Dock != PlaceholderDock.Free
                && _previewDrop.Kind == DockDropKind.None)
        {
            if (Dock is PlaceholderDock.Left or PlaceholderDock.Right)
                FreeWidth = Math.Clamp(DockThickness, DockablePanel.MinDockThickness, DockablePanel.MaxDockThickness);
            else
                FreeHeight = Math.Clamp(DockThickness, DockablePanel.MinDockThickness, DockablePanel.MaxDockThickness);

            if (!TrySetFreeOriginFromScreen(e))
            {
                var cur2 = ToGlobal(e.Location);
                FreeOrigin = new PointF(
                    cur2.X - _grabFracX * FreeWidth,
                    cur2.Y - _grabFracY * FreeHeight);
            }

            // The tween starts from the docked bounds before Dock switches to Free, so the undock
            // animates from where the panel was.
            BeginLayoutAnimationFromCurrentBounds();
            Dock = PlaceholderDock.Free;
        }

        var viewport = GetOverlaySize();
        var screenPointer = e.HasScreenLocation ? e.ScreenLocation : (PointF?)null;
        var hudPointer = ResolveHudPointer(e, viewport);
        DockDropTarget drop;
        // The suppression is consumed on a single move, so drop targeting comes back on the next
        // pointer event of the same drag.
        if (_suppressDropForCurrentMove)
        {
            _suppressDropForCurrentMove = false;
            drop = DockDropTarget.None;
        }
        else
        {
            // Drops need the same mapped pointer as Free sampling; otherwise
            // local+ToGlobal can disagree by the host padding when panels are
            // positioned by dedicated Free-layer coordinates.
            drop = ResolveDropTarget != null
                ? ResolveDropTarget(this, hudPointer, screenPointer, viewport)
                : FallbackEdgeDrop(hudPointer, viewport);
        }

        if (!DropEquals(_previewDrop, drop))
        {
            // A full bounds tween starts only when the preview's kind, surface, edge or merge host
            // changes. A change of insert index alone swaps the preview without re-animating.
            if (IsPreviewMorphChange(_previewDrop, drop))
                BeginLayoutAnimationFromCurrentBounds();

            _previewDrop = drop;
            UpdateWindowingChrome();
            if (drop.Kind == DockDropKind.EdgeStack)
            {
                // Entering an edge preview seeds the thickness from the current free size, so the
                // previewed strip keeps the panel's width or height.
                SeedDockThicknessForEdge(drop.Edge);
                Opacity = 0.88f;
            }
            else if (drop.Kind == DockDropKind.MergeAreas)
            {
                Opacity = 0.88f;
            }
            else
            {
                Opacity = 1f;
            }
            RefreshDockHint();
        }
        PlacementChanged?.Invoke();
        e.Handled = true;
    }

    private void OnPointerUp(MouseEvent e)
    {
        if (_interaction == Interaction.None || e.Button != MouseButton.Left) return;

        if (_interaction == Interaction.Resize)
        {
            _interaction = Interaction.None;
            _freeResizeEdges = 0;
            CompleteLayoutTransition();
            ReleaseMouse();
            CursorChanged?.Invoke(CursorType.Default);
            PlacementChanged?.Invoke();
            e.Handled = true;
            return;
        }

        _interaction = Interaction.None;
        ReleaseMouse();
        Opacity = 1f;
        _suppressDropForCurrentMove = false;

        if (_previewDrop.Kind == DockDropKind.None)
        {
            // No drop target — finish any running layout transition in place.
            CompleteLayoutTransition();
        }
        DragStateChanged?.Invoke(false);

        if (_previewDrop.Kind != DockDropKind.None)
        {
            // The preview is copied before the handler runs, because the handler may re-enter and
            // change _previewDrop.
            var drop = _previewDrop;
            CommitDropRequested?.Invoke(this, drop);
            _previewDrop = DockDropTarget.None;
            UpdateWindowingChrome();
        }
        else
        {
            _previewDrop = DockDropTarget.None;
            UpdateWindowingChrome();
            PlacementChanged?.Invoke();
        }

        RefreshDockHint();
        CursorChanged?.Invoke(CursorType.Default);
        e.Handled = true;
    }

    /// <summary>
    /// Full overlay size (host coordinate space). Shared with dock-area slot
    /// math and the drop resolver.
    /// </summary>
    private SizeF GetOverlaySize()
    {
        // Walks up to the root control and returns its size. If there is no parent at all, the
        // result is empty, which makes edge drops return None.
        for (Control c = Parent; c != null; c = c.Parent)
        {
            if (c.Bounds.Width > 1f && c.Bounds.Height > 1f && c.Parent == null)
                return c.Bounds.Size;
            if (c.Parent == null)
                return c.Bounds.Size;
        }
        return Parent?.Bounds.Size ?? SizeF.Empty;
    }

    private PointF ResolveHudPointer(MouseEvent e, SizeF viewport)
    {
        if (e.HasScreenLocation && MapScreenPointToHudOverlay != null)
        {
            var mapped = MapScreenPointToHudOverlay(e.ScreenLocation);
            if (mapped.HasValue)
                return mapped.Value;
        }
        return ToGlobal(e.Location);
    }

    private static bool DropEquals(DockDropTarget a, DockDropTarget b)
    {
        if (a.Kind != b.Kind || a.Surface != b.Surface) return false;
        if (a.Kind == DockDropKind.EdgeStack) return a.Edge == b.Edge;
        if (a.Kind == DockDropKind.MergeAreas)
            return ReferenceEquals(a.MergeHost, b.MergeHost)
                && a.MergeOrientation == b.MergeOrientation
                && a.InsertIndex == b.InsertIndex;
        return true;
    }

    private static bool IsPreviewMorphChange(DockDropTarget a, DockDropTarget b)
    {
        if (a.Kind != b.Kind || a.Surface != b.Surface) return true;
        if (a.Kind == DockDropKind.EdgeStack) return a.Edge != b.Edge;
        if (a.Kind == DockDropKind.MergeAreas)
            return !ReferenceEquals(a.MergeHost, b.MergeHost)
                || a.MergeOrientation != b.MergeOrientation;
        return false;
    }

    /// <summary>
    /// Evaluates from main-room viewport, not around the panel's grab point, so the
    /// gradient gate cannot be crossed accidentally while dragging inside.
    /// </summary>
    public static DockDropTarget ResolveViewportEdgeDrop(
        PointF pointer,
        SizeF viewport,
        float zonePx = DockZonePx,
        Func<PlaceholderDock, bool> isEdgeAvailable = null)
    {
        if (viewport.Width <= 0f || viewport.Height <= 0f) return DockDropTarget.None;
        // A pointer outside the viewport never docks, and it returns None rather than choosing the
        // nearest edge.
        if (pointer.X < 0f || pointer.Y < 0f
            || pointer.X > viewport.Width || pointer.Y > viewport.Height)
            return DockDropTarget.None;

        var best = PlaceholderDock.Free;
        var bestDist = zonePx;
        void Consider(PlaceholderDock edge, float dist)
        {
            // The closest edge that is strictly under the zone wins. The order of the checks
            // breaks ties, so Left beats Right, Right beats Top, and Top beats Bottom when they
            // are equally close.
            if (dist < 0f || dist >= bestDist) return;
            if (isEdgeAvailable != null && !isEdgeAvailable(edge)) return;
            bestDist = dist;
            best = edge;
        }

        Consider(PlaceholderDock.Left, pointer.X);
        Consider(PlaceholderDock.Right, viewport.Width - pointer.X);
        Consider(PlaceholderDock.Top, pointer.Y);
        Consider(PlaceholderDock.Bottom, viewport.Height - pointer.Y);
        return best == PlaceholderDock.Free ? DockDropTarget.None : DockDropTarget.EdgeStack(best);
    }

    private DockDropTarget FallbackEdgeDrop(PointF center, SizeF viewport)
        => ResolveViewportEdgeDrop(center, viewport);

    /// <summary>
    /// Thickness derives from the current free size so free→edge drag doesn't
    /// jump to a 100px-wide spawn.
    /// </summary>
    public void SeedDockThicknessForEdge(PlaceholderDock edge)
    {
        if (edge is PlaceholderDock.Left or PlaceholderDock.Right)
            DockThickness = Math.Clamp(FreeWidth, DockablePanel.MinDockThickness, DockablePanel.MaxDockThickness);
        else if (edge is PlaceholderDock.Top or PlaceholderDock.Bottom)
            DockThickness = Math.Clamp(FreeHeight, DockablePanel.MinDockThickness, DockablePanel.MaxDockThickness);
    }

    private void HandleResizeMove(MouseEvent e)
    {
        if (!IsNestedArea && Dock == PlaceholderDock.Free && _freeResizeEdges != 0)
        {
            HandleFreeResizeMove(e);
            return;
        }

        var pointer = GetResizePointer(e);
        var delta = pointer - _resizeStartPointer;
        var viewport = GetOverlaySize();
        var max = ResolveNestedResizeMax(viewport);

        // Bottom and Right docks grow toward the viewport origin, so pointer movement is
        // subtracted. For example, a bottom dock 200px thick with the pointer moved up by 40 gives
        // 240.
        var raw = Dock switch
        {
            PlaceholderDock.Bottom => _resizeStartThickness - delta,
            PlaceholderDock.Top => _resizeStartThickness + delta,
            PlaceholderDock.Left => _resizeStartThickness + delta,
            PlaceholderDock.Right => _resizeStartThickness - delta,
            _ => _resizeStartThickness
        };

        // The thickness is clamped between 100 and the shell or viewport maximum. The maximum is
        // at least 100, so the clamp bounds are never inverted.
        DockThickness = Math.Clamp(raw,
            DockablePanel.MinDockThickness,
            max);

        // Writes the new thickness through to the nearest DockHostPanel ancestor, so the hosting
        // strip resizes together with the panel.
        if (FindDockHostParent() is { } host)
            host.Thickness = DockThickness;

        PlacementChanged?.Invoke();
    }

    private float ResolveNestedResizeMax(SizeF viewport)
    {
        if (IsNestedArea && ResolveMaxDockThickness != null)
        {
            var shellMax = ResolveMaxDockThickness();
            // The shell maximum is used only when it is at least 100 (MinDockThickness); otherwise
            // the dock falls back to 55% of the viewport along the docked axis.
            if (shellMax >= DockablePanel.MinDockThickness)
                return shellMax;
        }
        return Dock is PlaceholderDock.Left or PlaceholderDock.Right
            ? Math.Max(DockablePanel.MinDockThickness, viewport.Width * 0.55f)
            : Math.Max(DockablePanel.MinDockThickness, viewport.Height * 0.55f);
    }

    private DockHostPanel FindDockHostParent()
    {
        for (Control p = Parent; p != null; p = p.Parent)
        {
            if (p is DockHostPanel host) return host;
        }
        return null;
    }

    /// <summary>
    /// Test harness: arm an exact preview drop and evaluate resolver-style
    /// dimension seeding without synthesizing full mouse move events. Production
    /// path always goes through <see cref="OnPointerMove"/> +
    /// <see cref="SeedDockThicknessForEdge"/>.
    /// </summary>
    public void SetPreviewDropForTests(DockDropTarget drop)
    {
        _previewDrop = drop;
        UpdateWindowingChrome();
        if (drop.Kind == DockDropKind.EdgeStack)
            SeedDockThicknessForEdge(drop.Edge);
        Opacity = drop.Kind == DockDropKind.None ? 1f : 0.88f;
        RefreshDockHint();
        PlacementChanged?.Invoke();
    }

    /// <summary>
    /// Ends bounds tween. When the morph was armed without reveal, chrome stays
    /// hidden until the shell calls <see cref="ShowContentChrome"/>.
    /// </summary>
    private void FinishLayoutMorph(bool naturalComplete)
    {
        // Content stays hidden only when the morph was armed without reveal; every other path,
        // including plain layout tweens, makes header and body visible again.
        var preserveHidden = _buttonMorph && !_buttonMorphRevealOnComplete;
        _buttonMorph = false;
        _buttonMorphRevealOnComplete = false;
        ClearMorphSnapshot();

        if (preserveHidden)
            SetContentChromeVisible(false);
        else
            SetContentChromeVisible(true);

        UpdateWindowingChrome();
        PlacementChanged?.Invoke();
        MarkDirty();
        NeedsRedraw?.Invoke();
        // LayoutTransitionCompleted fires last, after chrome, placement and redraw have all been
        // updated, so handlers see the final state.
        LayoutTransitionCompleted?.Invoke();
    }

    private void SetContentChromeVisible(bool visible)
    {
        _header.Visible = visible;
        _header.Opacity = visible ? 1f : 0f;
        if (_body == null) return;
        _body.Visible = visible;
        if (_body is Panel bodyPanel)
            bodyPanel.Opacity = visible ? 1f : 0f;
    }

    private void UpdateWindowingChrome()
    {
        // The drop shadow shows only for a top-level panel with no preview, a visible header and
        // no running morph.
        EnableDropShadow = !_isNestedArea
            && _previewDrop.Kind == DockDropKind.None
            && _header.Visible
            && !_buttonMorph;
    }

    private float GetResizePointer(MouseEvent e)
    {
        var global = ToGlobal(e.Location);
        return Dock is PlaceholderDock.Left or PlaceholderDock.Right
            ? global.X
            : global.Y;
    }

    private PointF GetHudOrGlobalCursor(MouseEvent e)
    {
        if (e.HasScreenLocation && MapScreenPointToHudOverlay != null)
        {
            var mapped = MapScreenPointToHudOverlay(e.ScreenLocation);
            if (mapped.HasValue)
                return mapped.Value;
        }
        return ToGlobal(e.Location);
    }

    private int GetFreeResizeEdges(PointF local)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width < 1f || height < 1f) return 0;

        // Corners use the wider 16px zone and are checked first, so a diagonal resize is easier to
        // grab than a single edge, which uses 8px.
        var left = local.X <= FreeResizeCornerPx;
        var right = local.X >= width - FreeResizeCornerPx;
        var top = local.Y <= FreeResizeCornerPx;
        var bottom = local.Y >= height - FreeResizeCornerPx;
        if (left && top) return FreeResizeLeft | FreeResizeTop;
        if (right && top) return FreeResizeRight | FreeResizeTop;
        if (left && bottom) return FreeResizeLeft | FreeResizeBottom;
        if (right && bottom) return FreeResizeRight | FreeResizeBottom;

        var edges = 0;
        if (local.X <= ResizeGripPx) edges |= FreeResizeLeft;
        if (local.X >= width - ResizeGripPx) edges |= FreeResizeRight;
        if (local.Y <= ResizeGripPx) edges |= FreeResizeTop;
        if (local.Y >= height - ResizeGripPx) edges |= FreeResizeBottom;
        return edges;
    }

    private static CursorType GetFreeResizeCursor(int edges)
    {
        var horizontal = (edges & (FreeResizeLeft | FreeResizeRight)) != 0;
        var vertical = (edges & (FreeResizeTop | FreeResizeBottom)) != 0;
        if (horizontal && vertical)
            return edges == (FreeResizeLeft | FreeResizeTop) || edges == (FreeResizeRight | FreeResizeBottom)
                ? CursorType.SizeNWSE
                : CursorType.SizeNESW;
        return horizontal ? CursorType.SizeWE : vertical ? CursorType.SizeNS : CursorType.Default;
    }

    private void HandleFreeResizeMove(MouseEvent e)
    {
        var cursor = GetHudOrGlobalCursor(e);
        // Deltas are measured from the press cursor in the same coordinate space as
        // _resizeStartCursor (HUD-mapped if possible), which keeps the edge locked to the pointer
        // with no drift.
        var dx = cursor.X - _resizeStartCursor.X;
        var dy = cursor.Y - _resizeStartCursor.Y;
        var left = _resizeStartOrigin.X;
        var top = _resizeStartOrigin.Y;
        var width = _resizeStartWidth;
        var height = _resizeStartHeight;
        // Left takes priority over right, and top over bottom, but GetFreeResizeEdges can set both
        // left and right only when the panel is narrower than about 16px.
        if ((_freeResizeEdges & FreeResizeLeft) != 0)
        {
            left += dx;
            width -= dx;
        }
        else if ((_freeResizeEdges & FreeResizeRight) != 0)
        {
            width += dx;
        }
        if ((_freeResizeEdges & FreeResizeTop) != 0)
        {
            top += dy;
            height -= dy;
        }
        else if ((_freeResizeEdges & FreeResizeBottom) != 0)
        {
            height += dy;
        }

        // The content-fitted minimum is clamped into the 280..1600 by 200..1200 range first, so a
        // bad MinimumFreeSize cannot push the minimum below the floor or above the maximum.
        var minW = Math.Clamp(MinimumFreeSize.Width, MinFreeWidth, MaxFreeWidth);
        var minH = Math.Clamp(MinimumFreeSize.Height, MinFreeHeight, MaxFreeHeight);
        var maxW = MaxFreeWidth;
        var maxH = MaxFreeHeight;
        if (width < minW)
        {
            // When dragging the left or top edge, the opposite edge stays pinned at its limit. For
            // example, with a start of left 100 and width 300, dragging 50px right gives width
            // 250, which is below 280; width becomes 280 and left becomes 120, so the right edge
            // stays at 400.
            if ((_freeResizeEdges & FreeResizeLeft) != 0) left -= minW - width;
            width = minW;
        }
        else if (width > maxW)
        {
            if ((_freeResizeEdges & FreeResizeLeft) != 0) left += width - maxW;
            width = maxW;
        }
        if (height < minH)
        {
            if ((_freeResizeEdges & FreeResizeTop) != 0) top -= minH - height;
            height = minH;
        }
        else if (height > maxH)
        {
            if ((_freeResizeEdges & FreeResizeTop) != 0) top += height - maxH;
            height = maxH;
        }

        FreeOrigin = new PointF(left, top);
        FreeWidth = width;
        FreeHeight = height;
        PlacementChanged?.Invoke();
    }

    private bool IsOnHeader(PointF local)
    {
        var b = _header.Bounds;
        return local.Y >= b.Top && local.Y <= b.Bottom
            && local.X >= b.Left && local.X <= b.Right;
    }

    private bool ShouldIgnoreHeaderDrag(Control target)
        => IsUnderControl(target, _closeButton) || IsInteractiveHeaderAccessory(target);

    private bool IsInteractiveHeaderAccessory(Control target)
    {
        if (_headerAccessory == null || target == null) return false;
        if (!IsUnderControl(target, _headerAccessory)) return false;
        // The walk stops at the accessory root, so a Button that is an ancestor of the accessory
        // does not count.
        for (Control current = target; current != null; current = current.Parent)
        {
            // Buttons and SegmentedToggles must receive click before the
            // drag-start. Title label and other static accessory content still
            // get the implicit move-drag.
            if (current is Button or SegmentedToggle)
                return true;
            if (ReferenceEquals(current, _headerAccessory)) break;
        }
        return false;
    }

    private bool IsOnCloseButton(PointF local)
    {
        if (!_header.Visible || !_closeButton.Visible) return false;
        // The hover target is checked first; the rectangle test covers presses that arrive before
        // hover has updated.
        if (IsUnderControl(Control.CurrentMouseOver, _closeButton)) return true;

        // Header and close-button rectangles exclude the shadow padding: their
        // backing is inset by that padding but pointer Locations are not.
        var closeBounds = GetCloseButtonPanelBounds();
        return local.X >= closeBounds.Left && local.X < closeBounds.Right
            && local.Y >= closeBounds.Top && local.Y < closeBounds.Bottom;
    }

    private RectangleF GetCloseButtonPanelBounds()
    {
        var shadow = GetShadowPadding();
        var header = _header.Bounds;
        var close = _closeButton.Bounds;
        return new RectangleF(
            header.X + close.X + shadow.Left,
            header.Y + close.Y + shadow.Top,
            close.Width,
            close.Height);
    }

    private bool IsOnResizeGrip(PointF local)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        return Dock switch
        {
            PlaceholderDock.Bottom => local.Y <= ResizeGripPx,
            PlaceholderDock.Top => local.Y >= height - ResizeGripPx,
            PlaceholderDock.Left => local.X >= width - ResizeGripPx,
            PlaceholderDock.Right => local.X <= ResizeGripPx,
            _ => false
        };
    }

    /// <summary>
    /// Inside a resize zone, the panel takes the hit instead of the child below it, so edge drags
    /// begin on the panel. The close button and interactive accessories keep their hits.
    /// </summary>
    protected internal override Control HitTest(PointF localPoint)
    {
        var hit = base.HitTest(localPoint);
        return hit != null && GetResizeCursor(localPoint) != null
            && !ShouldIgnoreHeaderDrag(hit) ? this : hit;
    }

    private CursorType? GetResizeCursor(PointF local)
    {
        if (_previewDrop.Kind != DockDropKind.None) return null;
        if (!IsNestedArea && Dock == PlaceholderDock.Free)
        {
            // The free resize zones are disabled while the bounds are animating, because the
            // Bounds used by the zone test are still in motion.
            if (_layoutAnimating || _buttonMorph) return null;
            var edges = GetFreeResizeEdges(local);
            return edges == 0 ? null : GetFreeResizeCursor(edges);
        }
        if (IsOnResizeGrip(local))
            return Dock is PlaceholderDock.Left or PlaceholderDock.Right
                ? CursorType.SizeWE
                : CursorType.SizeNS;
        return null;
    }

    private void UpdateHoverCursor(PointF local)
    {
        if (IsOnCloseButton(local) || IsInteractiveHeaderAccessory(Control.CurrentMouseOver))
        {
            CursorChanged?.Invoke(CursorType.Default);
            return;
        }

        if (GetResizeCursor(local) is { } cursor)
            CursorChanged?.Invoke(cursor);
        else if (Control.CurrentMouseOver != null
                 && !ReferenceEquals(Control.CurrentMouseOver, this)
                 && IsUnderControl(Control.CurrentMouseOver, this))
        {
            // Let child controls report their own cursor.
            return;
        }
        else
            CursorChanged?.Invoke(CursorType.Default);
    }

    private static RectangleF LerpRect(RectangleF a, RectangleF b, float t) =>
        new(
            Helpers.Lerp(a.X, b.X, t),
            Helpers.Lerp(a.Y, b.Y, t),
            Helpers.Lerp(a.Width, b.Width, t),
            Helpers.Lerp(a.Height, b.Height, t));

    private static bool IsUnderControl(Control candidate, Control root)
    {
        for (var current = candidate; current != null; current = current.Parent)
        {
            if (ReferenceEquals(current, root)) return true;
        }
        return false;
    }

    private void OnThemeColorChanged(ColorKey changedKey)
    {
        // Only the background and icon colour keys cause a repaint; any other key returns early
        // without marking the panel dirty.
        if (changedKey == ColorKey.PanelBackground)
            BackgroundColor = StyleManager.GetColor(ColorKey.PanelBackground);
        else if (changedKey == ColorKey.IconColor)
            _closeIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        else
            return;
        MarkDirty();
    }

    public override void Draw(SkiaSharp.SKCanvas canvas)
    {
        // If the snapshot cannot be drawn (size too small or cache failure), this falls through to
        // a normal draw, so the panel never shows blank for a frame.
        if (IsButtonMorphCompositing && TryDrawMorphSnapshot(canvas))
            return;

        base.Draw(canvas);
    }

    /// <summary>
    /// Falls back to the per-axis maximum of the start and target rects until ConsiderMorphLayout
    /// has recorded a width above 1px.
    /// </summary>
    private SizeF MorphLayoutSize
    {
        get
        {
            if (_morphLayoutSize.Width > 1f)
                return _morphLayoutSize;
            return new SizeF(
                Math.Max(_layoutAnimFrom.Width, _layoutAnimTo.Width),
                Math.Max(_layoutAnimFrom.Height, _layoutAnimTo.Height));
        }
    }

    /// <summary>
    /// This only grows the size, and it stops once children have been arranged, so the layout size
    /// used by the first morph arrange stays stable for the rest of the animation. Sizes under 8px
    /// are ignored as degenerate.
    /// </summary>
    private void ConsiderMorphLayout(SizeF size)
    {
        if (_morphChildrenArranged) return;
        if (size.Width < 8f || size.Height < 8f)
            return;
        _morphLayoutSize = new SizeF(
            Math.Max(_morphLayoutSize.Width, size.Width),
            Math.Max(_morphLayoutSize.Height, size.Height));
    }

    private bool TryDrawMorphSnapshot(SkiaSharp.SKCanvas canvas)
    {
        var layoutSize = MorphLayoutSize;
        if (layoutSize.Width < 8f || layoutSize.Height < 8f
            || Bounds.Width < 1f || Bounds.Height < 1f)
            return false;

        _morphCache ??= new ControlBitmapCache();
        var rect = new SkiaSharp.SKRect(0, 0, Bounds.Width, Bounds.Height);
        // The corner radius is capped at half the shorter side, so a rect that is small in
        // mid-morph still gets a valid round-rect clip.
        var radius = Math.Min(CornerRadius, Math.Min(rect.Width, rect.Height) * 0.5f);
        canvas.Save();
        if (radius > 0.5f)
        {
            using var roundRect = new SkiaSharp.SKRoundRect(rect, radius);
            canvas.ClipRoundRect(roundRect, SkiaSharp.SKClipOperation.Intersect, antialias: true);
        }

        var drew = _morphCache.Draw(
            canvas,
            layoutSize,
            RenderMorphSnapshot,
            rect);
        canvas.Restore();
        return drew;
    }

    /// <summary>
    /// Bounds is swapped to the full layout size so base.Draw renders the unscaled content into the
    /// cache. The finally block restores the live, animating bounds even if drawing throws.
    /// </summary>
    private void RenderMorphSnapshot(SkiaSharp.SKCanvas canvas)
    {
        var layoutSize = MorphLayoutSize;
        var previousBounds = Bounds;
        Bounds = new RectangleF(0, 0, layoutSize.Width, layoutSize.Height);
        try
        {
            base.Draw(canvas);
        }
        finally
        {
            Bounds = previousBounds;
        }
    }

    /// <summary>
    /// Eased 0.22–0.32s from the far end of the user's actual travel distance.
    /// A short local morph stays crisp; a far runner-to-main throw is still readable.
    /// </summary>
    internal static float ComputeButtonMorphDuration(RectangleF from, RectangleF to)
    {
        // Travel is the larger of the size change and the origin shift. Up to 720px the duration
        // is 0.22s; from 720 to 3600 it ramps linearly to 0.32s. For example, a 2160px travel
        // gives t = 1440/2880 = 0.5 and a duration of 0.27s. Beyond 3600 it is clamped at 0.32s.
        var sizeDelta = MathF.Sqrt(
            (to.Width - from.Width) * (to.Width - from.Width)
            + (to.Height - from.Height) * (to.Height - from.Height));
        var positionDelta = MathF.Sqrt(
            (to.X - from.X) * (to.X - from.X)
            + (to.Y - from.Y) * (to.Y - from.Y));
        var travel = Math.Max(sizeDelta, positionDelta);
        if (travel <= ButtonMorphReferenceTravel) return ButtonMorphMinDuration;

        // The Math.Max(1f, ...) guard only matters if the reference and far travel constants are
        // ever set equal; with the current values the divisor is 2880.
        var t = (travel - ButtonMorphReferenceTravel)
                / Math.Max(1f, ButtonMorphFarTravel - ButtonMorphReferenceTravel);
        return ButtonMorphMinDuration
               + Math.Clamp(t, 0f, 1f) * (ButtonMorphMaxDuration - ButtonMorphMinDuration);
    }

    private void ClearMorphSnapshot()
    {
        _morphCache?.Invalidate();
        _morphChildrenArranged = false;
        _morphLayoutSize = SizeF.Empty;
        _layoutAnimTo = RectangleF.Empty;
        _layoutAnimDuration = LayoutAnimDuration;
        _layoutAnimDurationLocked = false;
    }

    public override void Dispose()
    {
        // The handler is removed from the static ColorChanged event here; if it were left
        // attached, that event would keep the disposed panel alive.
        StyleManager.ColorChanged -= OnThemeColorChanged;
        _morphCache?.Dispose();
        _morphCache = null;
        base.Dispose();
    }
}
