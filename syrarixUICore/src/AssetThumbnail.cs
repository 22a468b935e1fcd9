/*
 * Builds one selectable, draggable tile for a catalog asset: a preview swatch (a bitmap or colour
 * panel, or a gradient preview) stacked above a name label. A left press captures the mouse and
 * arms a possible drag. Moving more than 5 px raises AssetDragStarted and then Selected, while
 * releasing before that raises only Selected. Hover and selection set a target background colour,
 * UpdateAnimation eases toward it, and Draw paints whatever colour was last computed. Custom
 * gradient and custom material presets also get an editable name label, which reports renames
 * through RenameRequested, and a delete button overlay that the tile draws and hit-tests itself.
 * The constructor subscribes to StyleManager events and Dispose detaches them.
 */
using System;
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Individual thumbnail in the asset grid with its asset name.
/// Supports selecting and dragging.
/// </summary>
internal class AssetThumbnail : StackPanel
{
    /// <summary>
    /// The child actually added to the tile; for renameable presets it is replaced by a
    /// PresetPreview wrapper that holds _previewContent and the delete button.
    /// </summary>
    private readonly Panel _preview;
    private readonly Panel _previewContent; // the coloured swatch itself (== _preview unless wrapped)
    private readonly Label _label;
    private readonly string _assetName;
    private readonly string _assetCategory;
    private readonly string _subcategory;       // e.g. "Paint"/"Metallic" for material swatches
    private readonly AssetKind _kind;
    private readonly GradientBinding? _gradient;    // gradient swatches render with a GradientAssetPreview
    private bool _isSelected;
    private bool _isHover;
    /// <summary>
    /// _hoverColor is the theme's hover tint and _currentHoverColor is what Draw paints; the start
    /// and target colours plus the start time define the running interpolation.
    /// </summary>
    private SKColor _hoverColor;
    private SKColor _currentHoverColor;
    private SKColor _startHoverColor;
    private SKColor _targetHoverColor;
    private DateTime _hoverAnimationStartTime;

    public AssetKind Kind => _kind;
    public string Subcategory => _subcategory;
    public string AssetName => _assetName;

    public event Action<string>? Selected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            // Selection changes jump straight to the new colour with no fade: ButtonOn when
            // selected, otherwise the hover tint if hovered, otherwise transparent.
            _currentHoverColor = value
                ? StyleManager.GetColor(ColorKey.ButtonOn)
                : _isHover
                    ? _hoverColor
                    : SKColors.Transparent;
            BackgroundColor = _currentHoverColor;
            MarkDirty();
        }
    }

    // Drag threshold
    private bool _potentialDrag;
    /// <summary>
    /// Press position, in the same coordinate space as later move events, used to measure how far
    /// the pointer has travelled.
    /// </summary>
    private float _dragStartX;
    private float _dragStartY;
    /// <summary>
    /// Compared squared in OnMouseMove, so no square root is needed.
    /// </summary>
    private const float DragThreshold = 5f;

    /// <summary>
    /// Maps a catalog entry onto the main constructor: Id becomes the internal asset name and
    /// DisplayName becomes the visible label and tooltip.
    /// </summary>
    public AssetThumbnail(AssetCatalogEntry entry)
        : this(entry.Id, entry.DragCategory, entry.Kind, entry.Subcategory, entry.DisplayName, entry.Gradient)
    {
    }

    /// <summary>
    /// Label text captured when editing starts; it is restored on cancel, on an empty or unchanged
    /// name, or when the host rejects the rename.
    /// </summary>
    private string _originalName = "";

    public AssetThumbnail(
        string name,
        string category = "",
        AssetKind kind = AssetKind.Material,
        string subcategory = "",
        string? displayName = null,
        GradientBinding? gradient = null)
    {
        _assetName = name; // keep internal ID
        _gradient = gradient;
        TooltipText = displayName ?? name;
        TooltipAnchor = Anchor.TopCenter;
        _assetCategory = category;
        _kind = kind;
        _subcategory = subcategory ?? string.Empty;

        Orientation = Orientation.Vertical;
        Spacing = 3f;
        ChildAlignment = LayoutAlignment.Center;
        HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Center;
        CornerRadius = 4f;

        _hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
        _currentHoverColor = SKColors.Transparent;
        _targetHoverColor = _currentHoverColor;

        StyleManager.ColorChanged += OnColorChanged;
        StyleManager.AnimationChanged += OnAnimationChanged;

        // Gradient assets skip the thumbnail lookup, and a material with no cached bitmap falls
        // back to the input-field background colour so the swatch stays visible.
        SKBitmap? thumb = gradient is null ? AssetPresetCache.GetThumbnail(name) : null;
        _preview = gradient is null
            ? new Panel
            {
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Center,
                BackgroundColor = thumb is not null
                    ? SKColors.Transparent
                    : StyleManager.GetColor(ColorKey.InputFieldBackground),
                BackgroundBitmap = thumb
            }
            : new GradientAssetPreview(gradient)
            {
                HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Center
            };
        // Captured before the possible swap below, so sizing, ring drawing and ReloadPreview keep
        // targeting the swatch rather than the wrapper.
        _previewContent = _preview;
        // User material presets and custom gradient presets are renamable/deletable from the thumbnail.
        bool renameableMaterialPreset = kind == AssetKind.Gradient && name.StartsWith("gradient/custom/", StringComparison.Ordinal)
            || kind == AssetKind.Material && AssetPresetCache.IsCustomMaterialId(name);
        // Renameable presets get PresetNameLabel, which lets presses through to the tile's select
        // and drag handling unless the label is being edited.
        _label = renameableMaterialPreset ? new PresetNameLabel(displayName ?? name) : new Label(displayName ?? name);
        _label.Font = LabelFont.Small;
        _label.IsEditable = renameableMaterialPreset;
        _label.Alignment = TextAlignment.Center;
        _label.HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Stretch;

        // Gradient names and renameable preset names align left when they overflow.
        if (kind is AssetKind.Gradient || renameableMaterialPreset)
        {
            _label.OverflowAlignment = TextAlignment.Left;
        }
        if (renameableMaterialPreset)
        {
            InitializeRenaming();
            _preview = CreateDeletablePreview(_preview);
        }

        AddChild(_preview);
        AddChild(_label);
    }

    /// <summary>
    /// Case-insensitive substring match on the current label text (so a renamed preset matches its
    /// new name) or on the subcategory; the internal ID is not searched, and an empty query matches
    /// every tile.
    /// </summary>
    public bool MatchesSearch(string query) =>
        _label.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
        || _subcategory.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

    // Gradient swatches fill the tile's width; material swatches are circles with a small
    // inset so the ring drawn in Draw stays clear of the tile edges.
    public void UpdatePreviewSize(float tileSize)
    {
        // Example: tileSize 64 gives s = 64 - 26 = 38, so a material becomes a 38x38 circle with
        // radius 19 and a gradient becomes 56x38 with 4 px corners; tileSize 40 gives 14, which is
        // clamped to 16.
        const float inset = 13f;
        float s = Math.Max(16f, tileSize - inset * 2);
        _previewContent.FixedWidth = _gradient is null ? s : Math.Max(16f, tileSize - 8f);
        _previewContent.FixedHeight = s;
        _previewContent.CornerRadius = _gradient is null ? s / 2f : 4f;
        // The wrapper spans the whole tile width so PresetPreview can pin the delete button to the
        // tile's corner.
        if (!ReferenceEquals(_preview, _previewContent))
        {
            _preview.FixedWidth = tileSize;
            _preview.FixedHeight = s;
            _preview.CornerRadius = 0f;
        }
    }

    protected override void OnMouseEnter(MouseEvent e)
    {
        base.OnMouseEnter(e);
        SetThumbnailHover(true);
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        base.OnMouseLeave(e);
        SetThumbnailHover(false);
    }

    /// <summary>
    /// The guard stops the fade from restarting when the tile, label and delete button each report
    /// the same hover state.
    /// </summary>
    private void SetThumbnailHover(bool hovered)
    {
        if (_isHover == hovered) return;
        _isHover = hovered;
        StartHoverAnimation();
        MarkDirty();
    }

    protected override bool HandlesMouseDown => true;

    protected override void OnMouseDown(MouseEvent e)
    {
        if (e.Button == MouseButton.Left)
        {
            // Only a left press arms a drag; other buttons leave the event unhandled.
            _potentialDrag = true;
            // The mouse is captured while pressed, so a release outside the tile still ends the press.
            CaptureMouse();
            _dragStartX = e.Location.X;
            _dragStartY = e.Location.Y;
            CursorChanged?.Invoke(CursorType.Grab);
            e.Handled = true;
        }
    }

    protected override bool HandlesMouseMove => true;

    protected override void OnMouseMove(MouseEvent e)
    {
        if (_potentialDrag)
        {
            float dx = e.Location.X - _dragStartX;
            float dy = e.Location.Y - _dragStartY;
            // Example: a 3,4 move gives 25, which is not above 25, so it stays a press; a 4,4 move
            // gives 32 and starts the drag.
            if (dx * dx + dy * dy > DragThreshold * DragThreshold)
            {
                // Disarming and releasing the mouse first means later moves and the final release
                // are ignored here, so Selected is not raised a second time by OnMouseUp.
                _potentialDrag = false;
                ReleaseMouse();

                CursorChanged?.Invoke(CursorType.Grabbing);
                AssetDragStarted?.Invoke(new AssetDragData
                {
                    AssetName = _assetName,
                    AssetCategory = _assetCategory,
                    Gradient = _gradient is null ? null : GradientEditorPanel.Clone(_gradient)
                });

                Selected?.Invoke(_assetName);
                CursorChanged?.Invoke(CursorType.Default);
            }
            // Moves are marked handled for the whole time a drag is armed, even while still under
            // the threshold.
            e.Handled = true;
        }
    }

    protected override bool HandlesMouseUp => true;

    protected override void OnMouseUp(MouseEvent e)
    {
        // A release while still armed counts as a click and selects the asset; after a drag has
        // started the flag is already false and this does nothing.
        if (_potentialDrag)
        {
            _potentialDrag = false;
            ReleaseMouse();
            CursorChanged?.Invoke(CursorType.Default);

            Selected?.Invoke(_assetName);
            e.Handled = true;
        }
    }

    protected override void OnMouseCaptureLost()
    {
        // Losing capture disarms the drag, so a later move cannot start one from a stale press
        // point.
        _potentialDrag = false;
    }

    public void ReloadPreview()
    {
        // Re-queries the cache by asset name and falls back to the input-field colour exactly as
        // the constructor does.
        _previewContent.BackgroundBitmap = AssetPresetCache.GetThumbnail(_assetName);
        _previewContent.BackgroundColor = _previewContent.BackgroundBitmap is not null
            ? SKColors.Transparent
            : StyleManager.GetColor(ColorKey.InputFieldBackground);
        _previewContent.MarkDirty();
        MarkDirty();
    }

    private void StartHoverAnimation()
    {
        // Starting from the colour currently shown keeps a fade that reverses midway continuous
        // instead of jumping.
        _startHoverColor = _currentHoverColor;
        _targetHoverColor = _isSelected
            ? StyleManager.GetColor(ColorKey.ButtonOn)
            : _isHover
                ? _hoverColor
                : SKColors.Transparent;

        // When fading in from or out to full transparency, the transparent end takes the visible
        // colour's RGB with zero alpha, so only opacity changes and the hue does not shift on the
        // way.
        if (_startHoverColor.Alpha == 0 && _targetHoverColor.Alpha > 0)
            _startHoverColor = _targetHoverColor.WithAlpha(0);
        else if (_targetHoverColor.Alpha == 0 && _startHoverColor.Alpha > 0)
            _targetHoverColor = _startHoverColor.WithAlpha(0);

        _hoverAnimationStartTime = DateTime.Now;
        AnimationManager.Register(this);
        RequestAnimationLoop();
    }

    private void RequestAnimationLoop()
    {
        // Walks from this control up through its parents and calls NeedsAnimation on the first
        // Panel that has one set; if none is found, no loop is requested.
        for (Control? current = this; current is not null; current = current.Parent)
        {
            if (current is Panel panel && panel.NeedsAnimation is not null)
            {
                panel.NeedsAnimation();
                return;
            }
        }
    }

    public override bool UpdateAnimation(float deltaTime)
    {
        bool childIsAnimating = base.UpdateAnimation(deltaTime);
        // Progress comes from wall-clock time since the fade started, not from deltaTime; for
        // example, with a 0.2 s duration and 0.05 s elapsed, progress is 0.25 before easing, and a
        // duration of zero or less finishes at once.
        double elapsedSeconds = (DateTime.Now - _hoverAnimationStartTime).TotalSeconds;
        float duration = GetEffectiveDuration();
        float progress = duration <= 0f
            ? 1f
            : (float)Math.Clamp(elapsedSeconds / duration, 0d, 1d);
        float eased = Helpers.ApplyEasing(progress, GetEffectiveEasing());
        _currentHoverColor = Helpers.LerpColor(_startHoverColor, _targetHoverColor, eased);

        bool backgroundIsAnimating = progress < 1f;
        if (backgroundIsAnimating)
        {
            MarkDirty();
        }

        // Keeps reporting activity while either a child or this background is still animating.
        return childIsAnimating || backgroundIsAnimating;
    }

    public override void Draw(SKCanvas canvas)
    {
        // UpdateAnimation only updates the field, so the computed colour is applied here before
        // the base draw.
        BackgroundColor = _currentHoverColor;
        base.Draw(canvas);

        // Material swatches get a white ring around the coloured preview.
        // Gradients are left alone.
        if (_kind == AssetKind.Material)
        {
            DrawSwatchRing(canvas);
        }

        DrawDeleteButton(canvas);
    }

    private void DrawSwatchRing(SKCanvas canvas)
    {
        var bounds = _previewContent.Bounds;
        // The swatch's bounds are relative to its parent, so when it is wrapped they are shifted
        // by the wrapper's position to get tile coordinates.
        if (!ReferenceEquals(_preview, _previewContent)) bounds.Offset(_preview.Bounds.Location);
        if (bounds.Width < 2f || bounds.Height < 2f) return;

        float cx = bounds.X + bounds.Width * 0.5f;
        float cy = bounds.Y + bounds.Height * 0.5f;
        // Example: a 38x38 swatch gives r = 19 - 0.75 = 18.25, so the 1.5 px stroke's outer edge
        // lands on the swatch edge at 19.
        float r = Math.Min(bounds.Width, bounds.Height) * 0.5f - 0.75f;

        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            Color = SKColors.White
        };
        canvas.DrawCircle(cx, cy, r, paint);
    }

    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible) return null;

        // Points outside the tile hit nothing.
        if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
            return null;

        // The revealed delete button is checked first, so it wins over the tile where they
        // overlap; the point is converted into the button's own coordinates.
        if (_deleteButton is { IsRevealed: true })
        {
            RectangleF deleteBounds = DeleteButtonTileBounds;
            if (deleteBounds.Contains(localPoint)
                && _deleteButton.HitTest(new PointF(
                    localPoint.X - deleteBounds.X,
                    localPoint.Y - deleteBounds.Y)) is Control deleteHit)
            {
                return deleteHit;
            }
        }

        // Only an editable label receives hits; otherwise presses on the label or swatch land on
        // the tile itself, and if the label hit test finds nothing the tile is returned.
        if (_label.IsEditable && _label.Bounds.Contains(localPoint))
        {
            return _label.HitTest(new PointF(
                localPoint.X - _label.Bounds.X,
                localPoint.Y - _label.Bounds.Y)) ?? this;
        }

        return this;
    }

    // Swatch thumbnails use ButtonOffHover as their subtle hover tint, so they follow it.
    private void OnColorChanged(ColorKey changedKey)
    {
        // Only the hover tint matters; when hovered the fade restarts toward the new tint, and
        // when not hovered the background snaps to transparent.
        if (changedKey != ColorKey.ButtonOffHover) return;
        _hoverColor = StyleManager.GetColor(changedKey);
        _targetHoverColor = _isHover ? _hoverColor : SKColors.Transparent;
        if (_isHover) StartHoverAnimation();
        else _currentHoverColor = SKColors.Transparent;
        MarkDirty();
    }

    // Follow this thumbnail's animation key; an explicit per-control override takes precedence.
    private void OnAnimationChanged(AnimationKey changedKey)
    {
        // Restarts the fade so new timing applies, but only for this tile's own animation key and
        // only when neither duration nor easing is overridden on the control.
        if (changedKey == AnimationKey && OverrideDuration is null && OverrideEasing is null)
            StartHoverAnimation();
    }

    public override void Dispose()
    {
        // The static StyleManager events would otherwise keep calling into this tile; the delete
        // icon's colour handler is removed separately through TrackDispose.
        StyleManager.ColorChanged -= OnColorChanged;
        StyleManager.AnimationChanged -= OnAnimationChanged;
        AnimationManager.Unregister(this);
        base.Dispose();
    }

    public Action? DeleteRequested { get; set; }

    private const float DeleteIconSize = 14f;
    private const float DeleteButtonSize = 18f;
    private PresetDeleteButton? _deleteButton;

    private Panel CreateDeletablePreview(Panel swatch)
    {
        // The icon's tint follows the IconColor key through a local handler, which is unsubscribed
        // when the icon is disposed.
        var icon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Xmark_Circle.svg");
        icon.FixedWidth = icon.FixedHeight = DeleteIconSize;
        icon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        void OnIconColorChanged(ColorKey key)
        {
            if (key == ColorKey.IconColor) icon.TintColor = StyleManager.GetColor(key);
        }
        StyleManager.ColorChanged += OnIconColorChanged;
        icon.TrackDispose(() => StyleManager.ColorChanged -= OnIconColorChanged);
        const float padding = 4f;
        var button = new PresetDeleteButton(this, icon)
        {
            FixedWidth = DeleteButtonSize,
            FixedHeight = DeleteButtonSize,
            Padding = new Padding(padding, 0f, 0f, padding),
            OffColor = SKColors.Transparent,
            OffHoverColor = SKColors.Transparent,
            TooltipText = "Delete custom preset",
            TooltipAnchor = Anchor.TopCenter
        };
        // A click closes open popups and then hands the decision to the host through
        // DeleteRequested; the tile removes nothing itself.
        button.Clicked.Subscribe(_ =>
        {
            button.CloseActivePopups();
            DeleteRequested?.Invoke();
        });
        _deleteButton = button;
        // Hovering the label keeps the tile in its hovered state, so the delete button stays
        // revealed while the pointer is over the name.
        _label.MouseEnter.Subscribe(_ => SetThumbnailHover(true));
        _label.MouseLeave.Subscribe(_ => SetThumbnailHover(false));
        // The square flag is true for material swatches only, so PresetPreview squares those and
        // leaves gradients rectangular.
        return new PresetPreview(swatch, button, _gradient is null)
        {
            HorizontalAlignment = syrarix.UI.Core.HorizontalAlignment.Center
        };
    }

    private RectangleF DeleteButtonTileBounds
    {
        get
        {
            // The button's bounds are relative to the wrapper, so adding the wrapper's position
            // gives tile coordinates; this is only read after checking that _deleteButton exists
            // and is revealed.
            var bounds = _deleteButton!.Bounds;
            bounds.Offset(_preview.Bounds.Location);
            return bounds;
        }
    }

    // Drawn as a transparent overlay so we can reveal it without forcing a layout re-arrangement
    private void DrawDeleteButton(SKCanvas canvas)
    {
        // Called after the base draw and the ring so the overlay lands on top; Save, Translate and
        // Restore keep the canvas transform unchanged for later drawing.
        if (_deleteButton is not { IsRevealed: true }) return;

        var deleteBounds = DeleteButtonTileBounds;
        canvas.Save();
        canvas.Translate(deleteBounds.X, deleteBounds.Y);
        _deleteButton.DrawRevealed(canvas);
        canvas.Restore();
    }

    // Commits the in-place name edit; returns whether it was applied (the host rejects a
    // name that's taken by another entry or fails to persist).
    public Func<string, bool>? RenameRequested { get; set; }

    private void InitializeRenaming()
    {
        // Starting an edit cancels any armed drag and releases capture so typing and caret clicks
        // don't start a drag, then selects the asset.
        _label.EditingStarted += (_, _) =>
        {
            _originalName = _label.Text;
            _potentialDrag = false;
            ReleaseMouse();
            CloseActivePopups();

            // Notify the host of the selection.
            Selected?.Invoke(_assetName);
        };

        _label.EditingEnded += (_, _) =>
        {
            string newName = _label.Text.Trim();
            // An empty or unchanged name restores the original text without asking the host.
            if (string.IsNullOrEmpty(newName) || newName == _originalName)
            {
                _label.Text = _originalName;
                return;
            }
            // With no handler attached, the rename counts as rejected.
            bool accepted = RenameRequested?.Invoke(newName) ?? false;
            // If the tile was disposed during the callback, the label and tooltip are left alone.
            if (IsDisposed) return;
            _label.Text = accepted ? newName : _originalName;
            TooltipText = _label.Text;
        };

        _label.KeyDown += (_, e) =>
        {
            if (e.Key == ControlKey.Enter ||
                e.Key == ControlKey.Escape || 
                e.Key == ControlKey.Tab)
            {
                // Restoring the original text before EndEditing makes EditingEnded see an
                // unchanged name, so Escape never reaches RenameRequested.
                if (e.Key == ControlKey.Escape)
                {
                    _label.Text = _originalName;
                }

                _label.EndEditing();
                e.Handled = true;
            }
        };
    }

    private sealed class PresetPreview : Panel
    {
        private readonly Panel _swatch;
        private readonly Button _delete;
        private readonly bool _square;

        public PresetPreview(Panel swatch, Button delete, bool square)
        {
            _swatch = swatch;
            _delete = delete;
            _square = square;
            AddChild(swatch);
            AddChild(delete);
        }

        /// <summary>
        /// Example: the wrapper gets (0, y0, 64, 38) in a 64-wide tile and the swatch is fixed at
        /// 38x38, so the swatch goes to (13, 0); the button lands at left = 64 - 18 - 0 = 46 and
        /// top = -y0, the tile's top-right corner.
        /// </summary>
        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            float availableWidth = finalRect.Width;
            float width = Math.Min(availableWidth, _swatch.FixedWidth ?? finalRect.Width);
            float availableHeight = finalRect.Height;
            float height = Math.Min(availableHeight, _swatch.FixedHeight ?? finalRect.Height);
            // Materials take the smaller side so the circle stays round when the area is narrower
            // than the fixed size.
            if (_square) width = height = Math.Min(width, height);
            _swatch.Arrange(new RectangleF(
                (finalRect.Width - width) * 0.5f,
                (finalRect.Height - height) * 0.5f,
                width,
                height));

            // Pin the overlay against the top-right corner of the tile this preview sits
            // in: `finalRect` is this preview's offset inside the tile, so subtract it back
            // out to land on tile coordinates.
            float tileWidth = Parent?.Bounds.Width ?? finalRect.Right;
            float right = Math.Min(DeleteButtonSize, tileWidth);
            float left = tileWidth - right - finalRect.X;
            _delete.Arrange(new RectangleF(left, -finalRect.Y, right, right));
        }
    }

    /// <summary>
    /// The empty Draw keeps normal child drawing from painting the button; the tile paints it
    /// through DrawRevealed, and HitTest returns null while it is hidden, so a hidden button takes
    /// no clicks.
    /// </summary>
    private sealed class PresetDeleteButton : Button
    {
        public PresetDeleteButton(AssetThumbnail owner, Icon icon) : base(icon)
        {
            _owner = owner;
        }

        // Revealed while the tile is hovered, unless its name is being edited or a drag is pending.
        public bool IsRevealed => _owner._isHover && !_owner._label.IsEditing && !_owner._potentialDrag;
        private AssetThumbnail _owner;

        public override void Draw(SKCanvas canvas)
        {
        } // Drawn by AssetThumbnail.DrawDeleteButton.

        public void DrawRevealed(SKCanvas canvas)
        {
            if (IsRevealed) base.Draw(canvas);
        }

        protected internal override Control? HitTest(PointF point) => IsRevealed ? base.HitTest(point) : null;

        protected override void OnMouseEnter(MouseEvent e)
        {
            // While the pointer is over the button, the tile stays hovered, so the button does not
            // hide itself.
            _owner.SetThumbnailHover(true);
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            _owner.SetThumbnailHover(false);
            base.OnMouseLeave(e);
        }

        protected override bool HandlesMouseDown => true;
        protected override bool HandlesMouseUp => true;
        protected override bool HandlesMouseMove => true;

        /// <summary>
        /// Marks every press, release, move and double-click handled without calling Button's base
        /// handlers, so none of them reach the tile's select and drag logic.
        /// </summary>
        protected override void OnMouseDown(MouseEvent e) => e.Handled = true;
        protected override void OnMouseUp(MouseEvent e) => e.Handled = true;
        protected override void OnMouseMove(MouseEvent e) => e.Handled = true;
        protected override void OnMouseDoubleClick(MouseEvent e) => e.Handled = true;
    }

    // A name label on the tile: while not editing, mouse presses, moves and releases pass
    // through to AssetThumbnail's own select/drag handling; while editing, they go to the
    // label so a text caret and drag-selection work.
    private sealed class PresetNameLabel : Label
    {
        public PresetNameLabel(string text) : base(text)
        {
        }

        protected override void OnMouseDown(MouseEvent e)
        {
            if (IsEditing) base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEvent e)
        {
            if (!IsEditing) return;
            base.OnMouseMove(e);
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseEvent e)
        {
            if (!IsEditing) return;
            base.OnMouseUp(e);
            e.Handled = true;
        }

        /// <summary>
        /// Unlike the other handlers, a left double-click reaches the base Label even when not
        /// editing and is marked handled; other buttons are ignored.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEvent e)
        {
            if (e.Button != MouseButton.Left) return;
            base.OnMouseDoubleClick(e);
            e.Handled = true;
        }
    }

}
