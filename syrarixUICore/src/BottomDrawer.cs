/*
 * Renders a drawer pinned to the bottom of its bounds that grows from a handle strip to an
 * expanded height, holding a category picker, a swap panel of asset grids and a tile-size slider.
 * Drawer height comes from _currentFraction, which interpolates between _collapsedHeight and
 * _expandedHeight and is capped at 70% of the bounds. Toggle and a short drag release start a
 * timed animation that UpdateAnimation advances each tick, while dragging the top edge rewrites
 * _expandedHeight directly. Measure sets _collapsedHeight, which Arrange, Draw and HitTest then
 * use to place the drawer top. Arrange also pushes the drawer height onto ContentBehind as bottom
 * padding, and hits above the drawer pass through.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// A bottom drawer that slides up from the viewport bottom. Contains a
/// type picker, category swap panel, scrollable asset grid per category,
/// and a size slider.
/// </summary>
public class BottomDrawer : Panel
{
    /// <summary>
    /// Arranged at the drawer top with height _collapsedHeight; its strip is also where a click
    /// toggles the drawer.
    /// </summary>
    private readonly StackPanel _handleBar;
    private readonly Icon _chevronIcon;
    private readonly StackPanel _contentArea;
    private readonly StackPanel _typePicker;
    private readonly SwapPanel _swapPanel;
    /// <summary>
    /// One grid per category, with the same index as CategoryNames and the swap panel slot, so the
    /// size binding can update each of them.
    /// </summary>
    private readonly AssetGridPanel[] _assetGrids;
    /// <summary>
    /// Selects which swap panel slot is shown; its range 0..CategoryNames.Length-1 matches the type
    /// picker's button indices.
    /// </summary>
    private readonly syrarix.Data.NumericalBinding _categoryBinding;
    private readonly Slider _sizeSlider;
    private readonly syrarix.Data.NumericalBinding _sizeBinding;

    private const float TopCornerRadius = 8f;
    private const float HandleBorderThickness = 1.5f;

    /// <summary>
    /// The length of this array sets the number of grids and swap panel slots and the category
    /// binding's maximum.
    /// </summary>
    private static readonly string[] CategoryNames = ["MATERIALS", "OBJECTS"];

    /// <summary>
    /// Providers are called only from PopulateGridForCategory during construction, so each grid
    /// lists the presets in the cache at that moment.
    /// </summary>
    private static readonly Dictionary<int, Func<string[]>> CategoryAssets = new()
    {
        [0] = () => MaterialNames,
        [1] = () => TreeNames,
    };

    /// <summary>
    /// Builds a new array from the cache on every read.
    /// </summary>
    private static string[] MaterialNames => AssetPresetCache.Materials.Select(m => m.Name).ToArray();
    private static string[] TreeNames => AssetPresetCache.Trees.Select(t => t.Name).ToArray();

    // ─── Drawer state ───

    public Panel? ContentBehind { get; set; }

    private bool _isExpanded;
    /// <summary>
    /// 0 means collapsed and 1 means expanded, with values in between during animation; together
    /// with the two heights it is the only input to GetEffectiveDrawerHeight.
    /// </summary>
    private float _currentFraction;
    private float _startFraction;
    private float _targetFraction;
    /// <summary>
    /// Height reached at fraction 1; drag-resizing overwrites it, and it is restored from
    /// _expandedHeightBeforeDrag after a drag ends in a collapse.
    /// </summary>
    private float _expandedHeight = 500f;
    /// <summary>
    /// Lower clamp for a drag that starts from the expanded state, and the threshold (plus 10)
    /// below which a released drag collapses the drawer.
    /// </summary>
    private readonly float _minExpandedHeight = 90f;
    private readonly float _maxHeightFraction = 0.7f;
    /// <summary>
    /// Recomputed in Measure as the larger of the handle bar's desired height and 32.
    /// </summary>
    private float _collapsedHeight = 32f;
    /// <summary>
    /// Animation progress is measured in wall-clock time from this instant, not by summing
    /// deltaTime.
    /// </summary>
    private DateTime _animationStartTime;
    private bool _isAnimating;
    private readonly List<Button> _typeButtons = [];
    /// <summary>
    /// Stays -1 only until BuildTypePicker selects index 0.
    /// </summary>
    private int _selectedTypeIndex = -1;

    // ─── Drag state ───

    private bool _isDragging;
    /// <summary>
    /// Picks the lower clamp for the drag: the collapsed height if the drag began collapsed,
    /// otherwise _minExpandedHeight.
    /// </summary>
    private bool _dragStartedCollapsed;
    private float _dragStartY;
    private float _dragStartHeight;
    /// <summary>
    /// Saved so a drag that shrinks the drawer into a collapse does not leave the tiny height
    /// behind for the next expansion.
    /// </summary>
    private float _expandedHeightBeforeDrag;
    /// <summary>
    /// Tracked so CursorChanged fires only when the hover state actually flips.
    /// </summary>
    private bool _isHoveringResizeZone;
    /// <summary>
    /// Starts at 0, so the first Arrange with ContentBehind set always writes the padding.
    /// </summary>
    private float _lastAppliedBottomPadding;

    public BottomDrawer()
    {
        AnimationKey = AnimationKey.Expansion;

        // ─── Handle bar (always visible, clickable to toggle) ───

        _chevronIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.chevron.right.svg");
        _chevronIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        _chevronIcon.FixedWidth = 10;
        _chevronIcon.FixedHeight = 10;
        _chevronIcon.VerticalAlignment = VerticalAlignment.Center;
        // At fraction 0 this matches the formula -90 + fraction * 180 used while dragging and
        // animating; the icon turns to 90 when fully expanded.
        _chevronIcon.Rotation = -90f;

        var arrowButton = new Button(_chevronIcon)
        {
            FixedHeight = 22,
            FixedWidth = 22,
            Padding = new Padding(3),
            OffColor = SKColors.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Clicking the arrow flips the drawer through the same Toggle path used by OnMouseDown.
        arrowButton.Clicked.Subscribe(_ => Toggle());

        var handleLabel = new Label("ASSETS")
        {
            Font = LabelFont.Header2,
            IsEditable = false,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _handleBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4f,
            Padding = new Padding(10f, 6f, 10f, 6f),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _handleBar.AddChild(arrowButton);
        _handleBar.AddChild(handleLabel);

        // ─── Type picker (MATERIALS | OBJECTS) ───

        _typePicker = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ChildAlignment = LayoutAlignment.Center,
            Padding = new Padding(10f, 12f, 10f, 8f),
        };

        // The click handlers write _categoryBinding, which is assigned below; this works because
        // clicks only arrive after the constructor finishes.
        BuildTypePicker("MATERIALS", "OBJECTS");

        // ─── Swap panel (content area per category) ───

        _categoryBinding = new syrarix.Data.NumericalBinding()
        {
            CurrentValue = 0,
            MinValue = 0,
            MaxValue = CategoryNames.Length - 1,
            Increment = 1,
        };

        _assetGrids = new AssetGridPanel[CategoryNames.Length];

        _swapPanel = new SwapPanel(_categoryBinding, 0, CategoryNames.Length)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        for (int i = 0; i < CategoryNames.Length; i++)
        {
            var grid = new AssetGridPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsScrollable = true,
                Padding = new Padding(10f, 4f, 10f, 4f),
            };

            // Filled before the size binding exists, so thumbnails are sized from whatever
            // TileSize the grid has at creation.
            PopulateGridForCategory(grid, i);
            _assetGrids[i] = grid;
            _swapPanel.AddPanelContent(i, grid);
        }

        // ─── Size slider ───

        _sizeBinding = new syrarix.Data.NumericalBinding()
        {
            CurrentValue = 64,
            MinValue = 40,
            MaxValue = 120,
            Increment = 1,
            Name = "Size"
        };

        // Each slider change pushes the new tile size to all grids, then requests layout and a
        // redraw of the drawer.
        _sizeBinding.PropertyChanged += (_, _) =>
        {
            foreach (var grid in _assetGrids)
                grid.TileSize = (float)_sizeBinding.CurrentValue;
            NeedsLayout?.Invoke();
            MarkDirty();
        };

        _sizeSlider = new Slider(_sizeBinding)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = 8f,
            ShowValue = false
        };

        var sizeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(10f, 6f, 10f, 6f),
            Spacing = 8f,
            ChildAlignment = LayoutAlignment.Center,
        };

        var minIcon = new Label("-")
        {
            Font = LabelFont.Header2, IsEditable = false,
            VerticalAlignment = VerticalAlignment.Center,
            FixedHeight = 8f,
        };
        var maxIcon = new Label("+")
        {
            Font = LabelFont.Header2, IsEditable = false,
            VerticalAlignment = VerticalAlignment.Center,
            FixedHeight = 8f,
        };

        sizeRow.AddChild(minIcon);
        sizeRow.AddChild(_sizeSlider);
        sizeRow.AddChild(maxIcon);

        // ─── Content area ───

        _contentArea = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Spacing = 0f,
        };
        // Stacked top to bottom in this order below the handle: picker, swap panel, size row.
        _contentArea.AddChild(_typePicker);
        _contentArea.AddChild(_swapPanel);
        _contentArea.AddChild(sizeRow);

        // ─── Assembly ───

        AddChild(_handleBar);
        // The handle bar is child 0 and the content is child 1, the order HitTest walks in
        // reverse.
        AddChild(_contentArea);

        // Resets the resize cursor when the pointer leaves, so it does not stay stuck as ResizeNS.
        MouseLeave.Subscribe(_ =>
        {
            if (_isHoveringResizeZone)
            {
                _isHoveringResizeZone = false;
                CursorChanged?.Invoke(CursorType.Default);
            }
        });
    }

    // ─── Type picker helper ───

    private void BuildTypePicker(params string[] types)
    {
        // Captures the loop index per iteration so each click handler refers to its own button and
        // category.
        for (var i = 0; i < types.Length; i++)
        {
            var btn = new Button(types[i])
            {
                IsToggle = true,
                Font = LabelFont.SmallBold,
                FixedHeight = 22f,
                Padding = new Padding(6f, 3f),
                OffColor = SKColors.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Radio pattern: clicking the already-selected toggle keeps it on,
            // so exactly one category is always selected.
            var captured = i;
            btn.Clicked.Subscribe(_ =>
            {
                if (captured == _selectedTypeIndex)
                {
                    _typeButtons[captured].IsOn = true;
                    return;
                }

                // Turns off the previously selected button before switching to the new one,
                // keeping exactly one on.
                if (_selectedTypeIndex >= 0)
                    _typeButtons[_selectedTypeIndex].IsOn = false;

                _selectedTypeIndex = captured;
                _typeButtons[captured].IsOn = true;
                // Changing the binding makes the swap panel show the grid at the same index.
                _categoryBinding.CurrentValue = captured;
            });

            _typeButtons.Add(btn);
            _typePicker.AddChild(btn);
        }

        // Default: first type selected
        _typeButtons[0].IsOn = true;
        // Agrees with _categoryBinding's initial value of 0, so the first grid and first button
        // start in sync.
        _selectedTypeIndex = 0;
    }

    // ─── Populate grid ───

    private void PopulateGridForCategory(AssetGridPanel grid, int categoryIndex)
    {
        // An index with no provider leaves its grid empty.
        if (!CategoryAssets.TryGetValue(categoryIndex, out var assetProvider))
            return;

        var assetNames = assetProvider();
        // Out-of-range indices get an empty category name instead of throwing.
        var categoryName = categoryIndex < CategoryNames.Length ? CategoryNames[categoryIndex] : "";

        foreach (var asset in assetNames)
        {
            var thumb = new AssetThumbnail(asset, categoryName);
            // Each preview is sized to the grid's TileSize at the time it is added.
            thumb.UpdatePreviewSize(grid.TileSize);
            grid.AddChild(thumb);
        }
    }

    // ─── Toggle ───

    public void Toggle()
    {
        // Flips the intent even mid-animation; starting from _currentFraction reverses smoothly,
        // e.g. toggling at 0.4 while expanding animates 0.4→0 over the full duration.
        _isExpanded = !_isExpanded;
        _targetFraction = _isExpanded ? 1f : 0f;
        _startFraction = _currentFraction;

        // If already at the target (e.g. fraction 1 after a drag left _isExpanded false), only a
        // relayout is requested and no animation is registered.
        if (Math.Abs(_startFraction - _targetFraction) > 0.001f)
        {
            _animationStartTime = DateTime.Now;
            _isAnimating = true;
            // Registering lets the manager call UpdateAnimation; NeedsAnimation asks for the first
            // frame.
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
        else
        {
            NeedsLayout?.Invoke();
            MarkDirty();
        }
    }

    private float GetEffectiveDrawerHeight()
    {
        // Example: bounds 600 tall give a cap of 420; with collapsed 32, expanded 500 and fraction
        // 0.5, h = 32 + 0.5*468 = 266, while fraction 1 gives 500, clamped to 420. The Math.Max
        // keeps the cap at least the collapsed height in tiny bounds.
        var maxHeight = Math.Max(Bounds.Height * _maxHeightFraction, _collapsedHeight);
        var h = _collapsedHeight + _currentFraction * (_expandedHeight - _collapsedHeight);
        return Math.Clamp(h, _collapsedHeight, maxHeight);
    }

    private float GetDrawerTop()
    {
        // Local Y of the drawer's upper edge; Draw, HitTest and IsInResizeZone all measure from
        // it.
        return Bounds.Height - GetEffectiveDrawerHeight();
    }

    // ─── Layout ───

    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        _handleBar.Measure(new SizeF(availableSize.Width, float.PositiveInfinity));
        // Must run before Arrange and Draw, which use _collapsedHeight for all handle and content
        // geometry.
        _collapsedHeight = Math.Max(_handleBar.DesiredSize.Height, 32f);

        // Measured with unbounded height; the real content height is assigned in Arrange from the
        // current drawer height.
        _contentArea.Measure(new SizeF(availableSize.Width, float.PositiveInfinity));

        // Claims the whole available area, because the drawer overlays the viewport and HitTest
        // lets hits above it pass through.
        DesiredSize = availableSize;
    }

    public override void Arrange(RectangleF finalRect)
    {
        // Bounds is set first because GetEffectiveDrawerHeight reads Bounds.Height.
        Bounds = finalRect;

        var drawerHeight = GetEffectiveDrawerHeight();
        var drawerTop = Bounds.Height - drawerHeight;

        _handleBar.Arrange(new RectangleF(0, drawerTop, Bounds.Width, _collapsedHeight));

        // The content gets what remains below the handle, which is 0 when collapsed.
        var contentHeight = Math.Max(0, drawerHeight - _collapsedHeight);
        _contentArea.Arrange(new RectangleF(0, drawerTop + _collapsedHeight, Bounds.Width, contentHeight));

        UpdateContentBehindPadding(drawerHeight);
    }

    /// <summary>Sets bottom padding on the content-behind panel so its content scrolls to clear the drawer.</summary>
    private void UpdateContentBehindPadding(float drawerHeight)
    {
        if (ContentBehind == null)
            return;

        var targetPadding = drawerHeight;
        // Writes padding only when it changes by at least 1 pixel, so small height changes during
        // animation do not keep resetting ContentBehind's padding.
        if (Math.Abs(targetPadding - _lastAppliedBottomPadding) < 1f)
            return;

        _lastAppliedBottomPadding = targetPadding;
        var current = ContentBehind.Padding;
        // Replaces only the bottom edge and keeps the other three sides.
        ContentBehind.Padding = new Padding(current.Left, current.Top, current.Right, targetPadding);
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;

        var drawerTop = GetDrawerTop();

        var panelColor = StyleManager.GetColor(ColorKey.PanelBackground);
        // The handle is lightened in dark themes and darkened in light ones so it stands apart
        // from the panel background.
        var handleColor = StyleManager.CurrentTheme.IsDarkMode
            ? StyleManager.CurrentTheme.Lighten(panelColor, 0.12f)
            : StyleManager.CurrentTheme.Darken(panelColor, 0.04f);
        // The content background uses the handle color at alpha 220, so what lies behind shows
        // through slightly.
        var bgColor = handleColor.WithAlpha(220);

        var topLineColor = StyleManager.CurrentTheme.IsDarkMode
            ? StyleManager.CurrentTheme.Lighten(panelColor, 0.35f)
            : StyleManager.CurrentTheme.Darken(panelColor, 0.15f);

        var drawerRect = new SKRect(0, drawerTop, Bounds.Width, Bounds.Height);
        var drawerRRect = new SKRoundRect();
        // SkiaSharp radii go upper-left, upper-right, lower-right, lower-left, so only the top
        // corners are rounded.
        drawerRRect.SetRectRadii(drawerRect, [
            new SKPoint(TopCornerRadius, TopCornerRadius),
            new SKPoint(TopCornerRadius, TopCornerRadius),
            new SKPoint(0, 0), new SKPoint(0, 0),
        ]);

        canvas.Save();
        // Everything until the final Restore is clipped to the rounded drawer shape.
        canvas.ClipRoundRect(drawerRRect, SKClipOperation.Intersect, true);

        using (var shadowPaint = new SKPaint
               {
                   IsAntialias = true,
                   ImageFilter = SKImageFilter.CreateDropShadow(0, -4f, 8f, 8f,
                       new SKColor(0, 0, 0, 50)),
                   Color = SKColors.Transparent,
               })
        {
            canvas.DrawRect(new SKRect(0, drawerTop, Bounds.Width, drawerTop + 1), shadowPaint);
        }

        using (var contentBgPaint = new SKPaint { IsAntialias = true, Color = bgColor })
        {
            // Starts below the handle strip, which gets its own opaque fill next.
            canvas.DrawRect(
                new SKRect(0, drawerTop + _collapsedHeight, Bounds.Width, Bounds.Height),
                contentBgPaint);
        }

        var rrect = new SKRoundRect();
        rrect.SetRectRadii(
            new SKRect(0, drawerTop, Bounds.Width, drawerTop + _collapsedHeight),
            [
                new SKPoint(TopCornerRadius, TopCornerRadius),
                new SKPoint(TopCornerRadius, TopCornerRadius),
                new SKPoint(0, 0), new SKPoint(0, 0),
            ]);

        using (var handlePaint = new SKPaint { IsAntialias = true, Color = handleColor })
        {
            canvas.DrawRoundRect(rrect, handlePaint);
        }

        using (var outlinePaint = new SKPaint
               {
                   IsAntialias = true,
                   Color = topLineColor,
                   Style = SKPaintStyle.Stroke,
                   StrokeWidth = HandleBorderThickness,
               })
        {
            var outlineRRect = new SKRoundRect();
            outlineRRect.SetRectRadii(
                new SKRect(0, drawerTop, Bounds.Width, drawerTop + _collapsedHeight),
                [
                    new SKPoint(TopCornerRadius, TopCornerRadius),
                    new SKPoint(TopCornerRadius, TopCornerRadius),
                    new SKPoint(0, 0), new SKPoint(0, 0),
                ]);
            // A stroked outline over the handle using the stronger line color.
            canvas.DrawRoundRect(outlineRRect, outlinePaint);
        }

        canvas.Save();
        // Children draw in their own coordinates, so the canvas is moved to the handle bar's
        // origin first.
        canvas.Translate(_handleBar.Bounds.X, _handleBar.Bounds.Y);
        _handleBar.Draw(canvas);
        canvas.Restore();

        // Skips drawing the content when collapsed, where its arranged height is 0.
        if (_currentFraction > 0.001f)
        {
            canvas.Save();
            // Clips to the content bounds so a scrolled grid cannot paint over the handle or past
            // the drawer.
            canvas.ClipRect(
                new SKRect(_contentArea.Bounds.X, _contentArea.Bounds.Y,
                    _contentArea.Bounds.X + _contentArea.Bounds.Width,
                    _contentArea.Bounds.Y + _contentArea.Bounds.Height),
                SKClipOperation.Intersect, false);
            canvas.Translate(_contentArea.Bounds.X, _contentArea.Bounds.Y);
            _contentArea.Draw(canvas);
            canvas.Restore();
        }

        // Pairs with the Save before the rounded clip.
        canvas.Restore();
    }

    // ─── Hit testing ───

    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible)
            return null;

        var drawerTop = GetDrawerTop();

        // An 8-pixel band just above the top edge belongs to the drawer so a resize drag can start
        // slightly outside it.
        if (localPoint.Y >= drawerTop - 8f && localPoint.Y < drawerTop)
            return this;

        // Returning null above the drawer lets hits reach what is behind it; the resize cursor is
        // reset here as well.
        if (localPoint.Y < drawerTop)
        {
            if (_isHoveringResizeZone)
            {
                _isHoveringResizeZone = false;
                CursorChanged?.Invoke(CursorType.Default);
            }
            return null;
        }

        // The handle strip is claimed by the drawer itself, so OnMouseDown handles clicks there.
        if (localPoint.Y <= drawerTop + _collapsedHeight)
            return this;

        // Walks children last to first so the one added later is tested first.
        for (var i = Children.Count - 1; i >= 0; i--)
        {
            var child = Children[i];
            if (!child.Visible) continue;

            var childPoint = new PointF(
                localPoint.X - child.Bounds.X,
                localPoint.Y - child.Bounds.Y);

            var hit = child.HitTest(childPoint);
            if (hit != null) return hit;
        }

        // Empty drawer area still returns the drawer, so hits there do not fall through.
        return this;
    }

    // ─── Drag-to-resize ───

    private bool IsInResizeZone(float y)
    {
        var drawerTop = GetDrawerTop();
        // A 16-pixel band centered on the top edge; it overlaps the top 8 pixels of the handle,
        // and OnMouseDown checks it before toggling.
        return y >= drawerTop - 8f && y <= drawerTop + 8f;
    }

    protected override bool HandlesMouseDown => true;

    protected override void OnMouseDown(MouseEvent e)
    {
        if (e.Button != MouseButton.Left) return;

        if (IsInResizeZone(e.Location.Y))
        {
            _isDragging = true;
            _dragStartedCollapsed = !_isExpanded;
            _dragStartY = e.Location.Y;
            // Starts from the effective, capped height so the first move does not jump.
            _dragStartHeight = GetEffectiveDrawerHeight();
            _expandedHeightBeforeDrag = _expandedHeight;
            // Capture keeps move and up events coming while the pointer leaves the drawer.
            CaptureMouse();
            e.Handled = true;
            return;
        }

        var drawerTop = GetDrawerTop();
        // Any other press in the handle strip toggles; presses in the content area are left to
        // children.
        if (e.Location.Y <= drawerTop + _collapsedHeight)
        {
            Toggle();
            e.Handled = true;
        }
    }

    protected override bool HandlesMouseMove => true;

    protected override void OnMouseMove(MouseEvent e)
    {
        if (_isDragging)
        {
            // Screen Y grows downward, so dragging up is positive, e.g. start 32, moved up 100
            // pixels gives 132.
            var dragDelta = _dragStartY - e.Location.Y;
            var newHeight = _dragStartHeight + dragDelta;
            var maxHeight = Bounds.Height * _maxHeightFraction;
            var minBound = _dragStartedCollapsed ? _collapsedHeight : _minExpandedHeight;

            // Math.Max keeps the clamp's maximum at least minBound in short bounds, since
            // Math.Clamp rejects a minimum above the maximum.
            _expandedHeight = Math.Clamp(newHeight, minBound, Math.Max(maxHeight, minBound));
            // Pinning the fraction at 1 makes the drawer height equal _expandedHeight (under the
            // cap) while dragging.
            _currentFraction = 1f;
            _targetFraction = 1f;
            // Counts as expanded once more than 1 pixel above the collapsed height, so the next
            // Toggle collapses.
            _isExpanded = _expandedHeight > _collapsedHeight + 1f;
            _chevronIcon.Rotation = -90f + _currentFraction * 180f;

            NeedsLayout?.Invoke();
            MarkDirty();
            e.Handled = true;
            return;
        }

        // Outside a drag, moves only update the hover cursor, and only when the state changes.
        var hovering = IsInResizeZone(e.Location.Y);
        if (hovering != _isHoveringResizeZone)
        {
            _isHoveringResizeZone = hovering;
            CursorChanged?.Invoke(hovering ? CursorType.ResizeNS : CursorType.Default);
        }
    }

    protected override bool HandlesMouseUp => true;

    protected override void OnMouseUp(MouseEvent e)
    {
        if (!_isDragging) return;

        _isDragging = false;
        ReleaseMouse();
        e.Handled = true;

        // Releasing at or below 100 pixels (min 90 + 10) animates a collapse, e.g. a drag ending
        // at 95 collapses from fraction 1 to 0.
        if (_expandedHeight <= _minExpandedHeight + 10f)
        {
            _isExpanded = false;
            _targetFraction = 0f;
            _startFraction = _currentFraction;
            _animationStartTime = DateTime.Now;
            _isAnimating = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
    }

    protected override bool HandlesMouseWheel => true;

    protected override void OnMouseWheel(MouseEvent e)
    {
        // Marks every wheel event reaching the drawer as handled.
        e.Handled = true;
    }

    // ─── Animation ───

    public override bool UpdateAnimation(float deltaTime)
    {
        // The base animation is still advanced, and its result is combined into the return value.
        var baseStillAnimating = base.UpdateAnimation(deltaTime);
        if (!_isAnimating) return baseStillAnimating;

        var elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
        var duration = GetEffectiveDuration();
        // Example: duration 0.3 s with 0.15 s elapsed gives raw progress 0.5; a zero duration
        // jumps straight to 1.
        var rawProgress = duration > 0f ? (float)Math.Clamp(elapsed / duration, 0.0, 1.0) : 1f;
        var easedProgress = Helpers.ApplyEasing(rawProgress, GetEffectiveEasing());

        // Interpolates from the fraction at animation start, so reversed toggles continue from
        // where they were.
        _currentFraction = _startFraction + easedProgress * (_targetFraction - _startFraction);
        _chevronIcon.Rotation = -90f + _currentFraction * 180f;
        _chevronIcon.MarkDirty();

        NeedsLayout?.Invoke();
        MarkDirty();

        var stillAnimating = rawProgress < 1f;
        if (!stillAnimating)
        {
            _isAnimating = false;
            // After a drag-triggered collapse, restores the pre-drag height so the next expand
            // reaches the earlier size instead of about 100 pixels.
            if (!_isExpanded && _expandedHeight <= _minExpandedHeight + 10f)
                _expandedHeight = _expandedHeightBeforeDrag;
        }

        return baseStillAnimating || stillAnimating;
    }

    public override void Dispose()
    {
        // Unregisters so the manager no longer ticks this drawer after disposal.
        AnimationManager.Unregister(this);
        base.Dispose();
    }
}
