using syrarix.UI.Core.Common;
using SkiaSharp;
using System;
using System.Drawing;

namespace syrarix.UI.Core;

/// <summary>
/// A selectable, clickable tile showing a bitmap with its filename underneath.
/// </summary>
/// <remarks>
/// Layout is a two-element box pattern: a fixed-height <see cref="StackPanel"/> of the image area and a
/// fixed-height <see cref="Label"/>, both full-width, with uniform padding around the box and a little spacing
/// between the two children. The image area tracks whatever height the tile is given so every tile in a grid row
/// stays the same height.
/// </remarks>
public class ImageThumbnail : StackPanel
{
    /// <summary>Padding applied to all four sides of the tile.</summary>
    public const float TileInset = 4f;

    /// <summary>Vertical gap between the image area and the label.</summary>
    public const float LabelGap = 3f;

    /// <summary>Height of the filename label.</summary>
    public const float LabelHeight = 14f;

    private readonly StackPanel _imageBox;
    private readonly BitmapPanel _image;
    private readonly Label _label;
    private bool _isSelected;
    private bool _isHover;
    private bool _pressed;

    // Hover color, read from the theme so hovered tiles match ButtonOffHover and selected ones match ButtonOn.
    private SKColor _hoverColor;

    // Background animation state
    private SKColor _currentColor;
    private SKColor _startColor;
    private SKColor _targetColor;
    private DateTime _animationStart;

    /// <summary>
    /// The tile height that gives a given image width its native aspect ratio: padding on both sides
    /// (<see cref="TileInset"/> each), the image area, the gap, and the label. Used by callers to size a whole grid
    /// row to its tallest tile, keeping every row the same height so artwork ends up horizontally aligned.
    /// </summary>
    public static float HeightForWidth(float tileWidth, float imageAspect)
    {
        // For example, a tile 100 wide with an aspect of 2 gives 4 + 92/2 + 3 + 14 + 4 = 71. The
        // floor values keep the division finite for very narrow tiles or a zero aspect.
        return TileInset + Math.Max(1f, tileWidth - 2 * TileInset) / Math.Max(0.01f, imageAspect)
            + LabelGap + LabelHeight + TileInset;
    }

    /// <summary>Raised when the tile is clicked.</summary>
    public event Action? Clicked;

    /// <summary>
    /// Creates a tile showing <paramref name="image"/> with <paramref name="name"/> underneath.
    /// </summary>
    public ImageThumbnail(string name, SKBitmap image)
    {
        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Left;
        Padding = new Padding(TileInset);
        Spacing = LabelGap;
        CornerRadius = 4;

        // Read once here; OnColorChanged refreshes it, because TargetColor uses this cached copy.
        _hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
        _currentColor = SKColors.Transparent;
        _targetColor = _currentColor;
        StyleManager.ColorChanged += OnColorChanged;

        _image = new BitmapPanel()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Bitmap = image
        };
        // The image sits in its own panel so it gets a background that shows around the image itself. It stretches
        // across the tile horizontally and is pinned to a fixed height each measure/arrange pass (see FitImageTo), so
        // it fills the tile width and the tile never grows taller than the grid says.
        _imageBox = new StackPanel()
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BackgroundColor = StyleManager.GetColor(ColorKey.InputFieldBackground),
            CornerRadius = 2
        };
        _imageBox.AddChild(_image);

        _label = new Label(name)
        {
            Font = LabelFont.Small,
            IsEditable = false,
            Alignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = LabelHeight
        };

        AddChild(_imageBox);
        AddChild(_label);
    }

    /// <summary>Whether the tile is shown in the selected state.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            // Selection snaps the colour instead of fading, and it also stops any hover fade that
            // is still running.
            _currentColor = TargetColor();
            _targetColor = _currentColor;
            MarkDirty();
        }
    }

    /// <summary>
    /// Pins the image area so the tile takes exactly <paramref name="tileHeight"/> tall: the remainder after padding,
    /// the gap, and the label. Callers size every tile in a grid row to the same height, which puts artwork
    /// horizontally level across columns regardless of aspect ratio.
    /// </summary>
    private void FitImageTo(float tileHeight)
    {
        // Unbounded measure passes leave the previous fixed height in place instead of pinning an
        // infinite image area.
        if (float.IsInfinity(tileHeight) || float.IsNaN(tileHeight))
        {
            return;
        }
        // Must match HeightForWidth, which assumes the padding is TileInset on each side and the
        // spacing is LabelGap.
        float imageHeight = Math.Max(1, tileHeight - Padding.Top - Padding.Bottom - Spacing - LabelHeight);
        _imageBox.FixedHeight = imageHeight;
        _image.FixedHeight = imageHeight;
    }

    /// <summary>Measures with the image area pinned to the tile's given (or assumed) height first.</summary>
    public override void Measure(SizeF availableSize)
    {
        FitImageTo(FixedHeight ?? availableSize.Height);
        base.Measure(availableSize);
    }

    /// <summary>Arranges with the image area pinned to the tile's final height first.</summary>
    public override void Arrange(RectangleF finalRect)
    {
        FitImageTo(finalRect.Height);
        base.Arrange(finalRect);
    }

    private SKColor TargetColor()
    {
        if (_isSelected)
        {
            return StyleManager.GetColor(ColorKey.ButtonOn);
        }
        return _isHover ? _hoverColor : SKColors.Transparent;
    }

    protected override void OnMouseEnter(MouseEvent e)
    {
        base.OnMouseEnter(e);
        SetHover(true);
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        base.OnMouseLeave(e);
        // Clears the press, so releasing the button outside the tile does not raise Clicked.
        _pressed = false;
        SetHover(false);
    }

    protected override bool HandlesMouseDown => true;
    protected override void OnMouseDown(MouseEvent e)
    {
        if (e.Button != MouseButton.Left)
        {
            return;
        }
        _pressed = true;
        // Marked as handled so the press does not also reach the panel behind the tile.
        e.Handled = true;
    }

    protected override bool HandlesMouseUp => true;
    protected override void OnMouseUp(MouseEvent e)
    {
        if (!_pressed)
        {
            return;
        }
        _pressed = false;
        e.Handled = true;
        // Raised only after a left-button press on this tile, because _pressed is set only for the
        // left button.
        Clicked?.Invoke();
    }

    // Tiles are transparent, so without this, hovering over one would resolve to the
    // pane behind it and never reach the tile's own mouse handlers.
    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible)
        {
            return null;
        }
        if (localPoint.X >= 0 && localPoint.X < Bounds.Width && localPoint.Y >= 0 && localPoint.Y < Bounds.Height)
        {
            return this;
        }
        return null;
    }

    private void SetHover(bool hovered)
    {
        if (_isHover == hovered)
        {
            return;
        }
        _isHover = hovered;
        _startColor = _currentColor;
        _targetColor = TargetColor();

        // Avoid black fade when transitioning from/to transparent
        if (_startColor.Alpha == 0 && _targetColor.Alpha > 0)
            _startColor = _targetColor.WithAlpha(0);
        else if (_targetColor.Alpha == 0 && _startColor.Alpha > 0)
            _targetColor = _startColor.WithAlpha(0);

        _animationStart = DateTime.Now;

        AnimationManager.Register(this);
        RequestAnimationLoop();

        MarkDirty();
    }

    /// <summary>
    /// Asks the nearest <see cref="Panel"/>, starting with the tile itself, to start its render loop, which in
    /// BackgroundMode.Auto stops between user-input events. Without this, the hover fade would not advance once the
    /// loop has stopped.
    /// </summary>
    private void RequestAnimationLoop()
    {
        Control? p = this;
        while (p is not null)
        {
            if (p is Panel panel && panel.NeedsAnimation is not null)
            {
                // Only the nearest panel that has a handler is asked; the search stops at the
                // first one found.
                panel.NeedsAnimation();
                return;
            }
            p = p.Parent;
        }
    }

    public override bool UpdateAnimation(float deltaTime)
    {
        bool updated = base.UpdateAnimation(deltaTime);

        float duration = GetEffectiveDuration();
        // A zero or negative duration finishes at once rather than dividing by zero.
        float progress = duration <= 0 ? 1f
            : (float)Math.Clamp((DateTime.Now - _animationStart).TotalSeconds / duration, 0, 1);
        float easedProgress = Helpers.ApplyEasing(progress, GetEffectiveEasing());
        _currentColor = Helpers.LerpColor(_startColor, _targetColor, easedProgress);

        bool hasContent = progress < 1f;
        if (hasContent)
        {
            MarkDirty();
        }
        return updated || hasContent;
    }

    public override void Draw(SKCanvas canvas)
    {
        // The animated colour is applied just before drawing, so setting BackgroundColor directly
        // is overwritten on the next draw.
        BackgroundColor = _currentColor;
        base.Draw(canvas);
    }

    private void OnColorChanged(ColorKey key)
    {
        if (key != ColorKey.ButtonOffHover && key != ColorKey.ButtonOn && key != ColorKey.InputFieldBackground)
        {
            return;
        }
        _hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
        _imageBox.BackgroundColor = StyleManager.GetColor(ColorKey.InputFieldBackground);
        // Snap to the new state color, don't animate.
        _currentColor = TargetColor();
        _targetColor = _currentColor;
        MarkDirty();
    }

    public override void Dispose()
    {
        StyleManager.ColorChanged -= OnColorChanged;
        // Also removed from the animation loop, since a tile that was hovered may still be
        // registered.
        AnimationManager.Unregister(this);
        base.Dispose();
    }
}
