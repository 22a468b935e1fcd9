/*
 * Draws a button with a small right-triangle marker in one chosen corner and splits left clicks
 * into two streams. A click inside a square zone around the marker raises TriangleClicked; any
 * other left click raises Clicked and flips IsOn for toggle buttons. Arrange computes the marker
 * rectangle and the larger click zone in local coordinates, then rebuilds the cached path that
 * Draw fills with a shared paint over the base button. Changes to TriangleSize, TrianglePosition
 * or ShowTriangle only reach the geometry at the next Arrange, because the path is rebuilt nowhere
 * else.
 */
using System.Drawing;
using System.Reactive;
using System.Reactive.Subjects;
using SkiaSharp;

namespace syrarix.UI.Core;

public class SplitButtonHeader : Button
{
    /// <summary>
    /// _triangleBounds is the drawn marker. _clickBounds is the hit zone, a square TriangleSize
    /// plus twice the margin wide, anchored at the same corner, so it encloses the marker with
    /// margin on both sides. Both are measured from the control's own (0,0), not from Bounds.X/Y.
    /// </summary>
    private RectangleF _triangleBounds;
    private RectangleF _clickBounds;

    private SKColor _triangleColor;
    /// <summary>
    /// Becomes true on any assignment of a different TriangleColor and stays true; only
    /// InitializeTriangle sets it back to false.
    /// </summary>
    private bool _triangleColorOverridden;

    public SKColor TriangleColor
    {
        get => _triangleColor;
        set
        {
            if (_triangleColor != value)
            {
                _triangleColor = value;
                _triangleColorOverridden = true;
                // The paint is updated in place, so the cached path needs no rebuild and only a
                // redraw is requested.
                _trianglePaint.Color = value;
                MarkDirty();
            }
        }
    }
    public TrianglePosition TrianglePosition { get; set; } = TrianglePosition.LowerLeft;
    public Subject<Unit> TriangleClicked { get; } = new();
    public float TriangleSize { get; set; } = 6f;
    public bool ShowTriangle { get; set; } = true;
    private float _margin = 2f;
    private SKPaint _trianglePaint;
    private SKPath _trianglePath;

    public SplitButtonHeader(string text = "") : base(text)
    {
        // Both constructors create the paint and path here, so Arrange, Draw and the TriangleColor
        // setter always find them.
        InitializeTriangle();
    }

    public SplitButtonHeader(Control content) : base(content)
    {
        InitializeTriangle();
    }

    private void InitializeTriangle()
    {
        // The starting colour comes from the style's IconColor and does not count as an override.
        _triangleColor = StyleManager.GetColor(ColorKey.IconColor);
        _triangleColorOverridden = false;
        _trianglePaint = new SKPaint
        {
            Color = _triangleColor,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        _trianglePath = new SKPath();
    }

    public override void Arrange(RectangleF finalRect)
    {
        base.Arrange(finalRect);
        if (!ShowTriangle)
        {
            _triangleBounds = RectangleF.Empty;
            _clickBounds = RectangleF.Empty;
            return;
        }
        // Example with defaults (size 6, margin 2) on a 100x30 button at LowerRight: extendedSize
        // is 10, the marker is (92, 22, 6, 6) and the click zone is (90, 20, 10, 10).
        float extendedSize = TriangleSize + 2 * _margin;

        switch (TrianglePosition)
        {
            case TrianglePosition.LowerRight:
                _triangleBounds = new RectangleF(Bounds.Width - TriangleSize - _margin, Bounds.Height - TriangleSize - _margin, TriangleSize, TriangleSize);
                _clickBounds = new RectangleF(Bounds.Width - extendedSize, Bounds.Height - extendedSize, extendedSize, extendedSize);
                break;
            case TrianglePosition.LowerLeft:
                _triangleBounds = new RectangleF(_margin, Bounds.Height - TriangleSize - _margin, TriangleSize, TriangleSize);
                _clickBounds = new RectangleF(0, Bounds.Height - extendedSize, extendedSize, extendedSize);
                break;
            case TrianglePosition.UpperRight:
                _triangleBounds = new RectangleF(Bounds.Width - TriangleSize - _margin, _margin, TriangleSize, TriangleSize);
                _clickBounds = new RectangleF(Bounds.Width - extendedSize, 0, extendedSize, extendedSize);
                break;
            case TrianglePosition.UpperLeft:
                _triangleBounds = new RectangleF(_margin, _margin, TriangleSize, TriangleSize);
                _clickBounds = new RectangleF(0, 0, extendedSize, extendedSize);
                break;
        }
        UpdateTrianglePath();
    }

    private void UpdateTrianglePath()
    {
        // Reset comes first, so a hidden triangle leaves an empty path rather than the previous
        // shape.
        _trianglePath.Reset();
        if (!ShowTriangle) return;

        // The unrotated shape is a right triangle with its right angle at the bottom-left of
        // _triangleBounds, which is the LowerLeft look; other positions turn it about the box
        // centre so the right angle lands in their own corner.
        SKPoint bottomRight = new(_triangleBounds.Right, _triangleBounds.Bottom);
        SKPoint bottomLeft = new(_triangleBounds.Left, _triangleBounds.Bottom);
        SKPoint topLeft = new(_triangleBounds.Left, _triangleBounds.Top);

        // With y pointing down, -90 carries the bottom-left corner to bottom-right, 180 to
        // top-right and 90 to top-left; unlisted values fall back to 0.
        float rotationAngle = TrianglePosition switch
        {
            TrianglePosition.LowerRight => -90f,
            TrianglePosition.LowerLeft => 0f,
            TrianglePosition.UpperRight => 180f,
            TrianglePosition.UpperLeft => 90f,
            _ => 0f
        };

        // The zero angle skips the trigonometry entirely.
        if (Math.Abs(rotationAngle) > 0.001f)
        {
            float radians = (float)(rotationAngle * Math.PI / 180d);
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            float centerX = _triangleBounds.Left + _triangleBounds.Width / 2f;
            float centerY = _triangleBounds.Top + _triangleBounds.Height / 2f;

            bottomRight = RotatePoint(bottomRight, centerX, centerY, cos, sin);
            bottomLeft = RotatePoint(bottomLeft, centerX, centerY, cos, sin);
            topLeft = RotatePoint(topLeft, centerX, centerY, cos, sin);
        }

        _trianglePath.MoveTo(bottomRight);
        _trianglePath.LineTo(bottomLeft);
        _trianglePath.LineTo(topLeft);
        _trianglePath.Close();
    }

    private SKPoint RotatePoint(SKPoint point, float centerX, float centerY, float cos, float sin)
    {
        float translatedX = point.X - centerX;
        float translatedY = point.Y - centerY;
        // Rotation about (centerX, centerY): for 90 degrees (cos 0, sin 1), a point at offset (-3,
        // 3), left of and below centre, becomes (-3, -3), left of and above it.
        float rotatedX = translatedX * cos - translatedY * sin;
        float rotatedY = translatedX * sin + translatedY * cos;
        return new SKPoint(rotatedX + centerX, rotatedY + centerY);
    }

    public override void Draw(SKCanvas canvas)
    {
        // The marker is filled after the base pass, so it paints over the button's own content.
        base.Draw(canvas);
        if (ShowTriangle)
        {
            canvas.DrawPath(_trianglePath, _trianglePaint);
        }
    }

    protected override void OnMouseClick(MouseEvent e)
    {
        // Only unhandled left clicks are taken; other buttons and handled events pass through
        // untouched, and the base handler is not called.
        if (e.Button == MouseButton.Left && !e.Handled)
        {
            // The zone test comes first, so a click on the marker never raises Clicked or toggles
            // IsOn.
            if (ShowTriangle && _clickBounds.Contains(e.Location))
            {
                TriangleClicked.OnNext(Unit.Default);
                e.Handled = true;
            }
            else
            {
                Clicked.OnNext(Unit.Default);
                if (IsToggle)
                {
                    IsOn = !IsOn;
                }
                e.Handled = true;
            }
        }
    }

    private void OnColorChanged(ColorKey changedKey)
    {
        if (changedKey == ColorKey.IconColor && !_triangleColorOverridden)
        {
            TriangleColor = StyleManager.GetColor(ColorKey.IconColor);
        }
    }

    public override void Dispose()
    {
        // The subject and both Skia objects are released before base disposal.
        TriangleClicked.Dispose();
        _trianglePaint?.Dispose();
        _trianglePath?.Dispose();
        base.Dispose();
    }
}
