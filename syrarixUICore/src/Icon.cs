using syrarix.UI.Core.Common;
using SkiaSharp;
using Svg.Skia;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace syrarix.UI.Core;

/// <summary>
/// Represents an icon control that renders an SVG image with configurable tinting and optional animated
/// rotation.
/// </summary>
/// <remarks>The Icon class enables displaying SVG graphics within a user interface control, supporting features
/// such as color tinting, opacity adjustment, and animated rotation. Icons can be loaded from embedded resources or
/// files using the provided factory methods. Rotation can be animated smoothly when the property is changed, using the
/// control's animation settings. This class is suitable for scenarios such as toolbar buttons, status indicators, or
/// any UI element requiring vector graphics with dynamic styling.</remarks>
public class Icon : Control
{
    #region Backing Fields

    /// <summary>
    /// Kept as given so the getter returns exactly what was assigned; the parsed picture is held
    /// separately in _svg.
    /// </summary>
    private string _originalSvgContent = string.Empty;
    /// <summary>
    /// Stays null until non-empty content is loaded, and Draw skips rendering while it or its
    /// picture is null.
    /// </summary>
    private SKSvg? _svg;
    /// <summary>
    /// Stays null until TintColor or Opacity is first set, so until then pictures are drawn with a
    /// null paint and neither tint nor opacity is applied.
    /// </summary>
    private SKPaint? _paint;

    private SKColor? _tintColor;
    private float _opacity = 1.0f;
    private float _rotation;

    // Animation state
    private float _startRotation;
    /// <summary>
    /// Also the end point of the interpolation in UpdateAnimation; SetRotationImmediate sets it
    /// with the start and current values so no animation is left running.
    /// </summary>
    private float _targetRotation;
    private DateTime _animationStartTime;

    // Pre-rasterized bitmap for downscaling
    private SKBitmap? _cachedBitmap;
    /// <summary>
    /// The image and bitmap are always disposed together in InvalidateCache, and the image must be
    /// released before the bitmap it was made from.
    /// </summary>
    private SKImage? _cachedImage;
    /// <summary>
    /// Assigned in Arrange, but Draw compares its own Bounds.Size, so a size change after Arrange
    /// still forces a new raster.
    /// </summary>
    private SizeF _cachedSize;
    /// <summary>
    /// Tint and opacity are recorded when the raster is made because they are baked into its pixels
    /// through _paint.
    /// </summary>
    private SKColor? _cachedTint;
    private float _cachedOpacity;

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets or sets the SVG content rendered by the icon.
    /// </summary>
    /// <remarks>Setting this property updates the displayed icon. If set to null or an empty string, the
    /// icon will not display any content.</remarks>
    public string SvgContent
    {
        get => _originalSvgContent;
        set
        {
            _originalSvgContent = value;
            // Empty or null content clears the loaded picture and IntrinsicSize in UpdateSvg.
            UpdateSvg();
            InvalidateCache();
            MarkDirty();
        }
    }

    /// <summary>
    /// Gets or sets the color applied to tint the SVG image during rendering.
    /// </summary>
    /// <remarks>Assigning a non-null value tints all non-transparent areas of the SVG with the specified
    /// color. Set to null to remove tinting and restore the original SVG colors.</remarks>
    public SKColor? TintColor
    {
        get => _tintColor;
        set
        {
            _tintColor = value;
            UpdatePaint();
            InvalidateCache();
            MarkDirty();
        }
    }

    /// <summary>
    /// Gets or sets the opacity level of the object, where 1.0 is fully opaque and 0.0 is fully transparent.
    /// </summary>
    /// <remarks>Changing this property updates the object's appearance immediately. The value is clamped
    /// between 0.0 and 1.0 to ensure valid opacity. This property can be used to animate transitions by changing its
    /// value over time.</remarks>
    public float Opacity
    {
        get => _opacity;
        set
        {
            // Clamping matters because UpdatePaint casts 255 times the opacity to a byte, and
            // values outside 0 to 1 would wrap around.
            _opacity = System.Math.Clamp(value, 0f, 1f);
            UpdatePaint();
            InvalidateCache();
            MarkDirty();
        }
    }

    /// <summary>
    /// Gets or sets the rotation angle, in degrees, applied to the object when rendered.
    /// </summary>
    /// <remarks>Changing this property immediately updates the object's rotation in the next rendering
    /// frame. The rotation is specified in degrees, with positive values rotating the object clockwise.</remarks>
    public float Rotation
    {
        get => _rotation;
        set
        {
            // Set by UpdateAnimation on every frame, so a direct assignment during an animation is
            // overwritten on the next tick.
            _rotation = value;
            MarkDirty();
        }
    }

    /// <summary>
    /// Gets or sets the target rotation angle, in degrees, to which the object will animate.
    /// </summary>
    /// <remarks>Assigning a value to this property initiates an animated transition from the current
    /// rotation angle to the specified target. If the value is unchanged, no animation is started. The animation
    /// duration and easing can be customized using the associated animation properties.</remarks>
    public float TargetRotation
    {
        get => _targetRotation;
        set
        {
            // Exact float comparison: setting the same target again does not restart the animation
            // or reset its start time.
            if (_targetRotation != value)
            {
                _targetRotation = value;
                StartRotationAnimation();
            }
        }
    }

    /// <summary>
    /// Sets the rotation of the icon to the specified angle, in degrees, immediately and without animation.
    /// </summary>
    /// <remarks>Use this method when the rotation needs to be applied instantly, bypassing any
    /// animation or gradual transition.</remarks>
    public void SetRotationImmediate(float degrees)
    {
        _rotation = degrees;
        _startRotation = degrees;
        _targetRotation = degrees;
        MarkDirty();
    }

    /// <summary>
    /// Gets the natural, unscaled size of the control based on its content.
    /// </summary>
    public SizeF IntrinsicSize { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the Icon class, configured for rotation animation.
    /// </summary>
    public Icon()
    {
        // Used both for the theme duration and easing lookup and to filter the AnimationChanged
        // notifications handled by this icon.
        AnimationKey = AnimationKey.Rotation;

        // Subscribe to rotation animation changes
        StyleManager.AnimationChanged += OnAnimationChanged;
    }

    /// <summary>
    /// Initializes a new instance of the Icon class using the specified SVG content.
    /// </summary>
    /// <param name="svgContent">The SVG content, in string format, that defines the appearance of the icon.</param>
    public Icon(string svgContent) : this()
    {
        this.SvgContent = svgContent;
    }

    #endregion

    #region Loading Methods

    /// <summary>
    /// Creates a new Icon instance using the SVG content from the specified embedded resource.
    /// </summary>
    /// <param name="resourceName">The fully qualified name of the embedded resource containing the SVG content to load. The name is
    /// case-sensitive.</param>
    /// <returns>An Icon instance initialized with the SVG content from the specified embedded resource.</returns>
    /// <exception cref="FileNotFoundException">Thrown if the specified embedded resource does not exist. The exception message names
    /// a resource that matches apart from casing, if there is one.</exception>
    public static Icon FromEmbeddedResource(string resourceName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            var availableResources = assembly.GetManifestResourceNames();
            // A lookup ignoring case is used only to build the hint text; loading itself still
            // needs the exact name.
            var closestMatch = availableResources.FirstOrDefault(name =>
                string.Equals(name, resourceName, StringComparison.OrdinalIgnoreCase));

            var hint = closestMatch != null
                ? $" A resource with different casing exists: '{closestMatch}'."
                : string.Empty;

            throw new FileNotFoundException(
                $"Embedded resource '{resourceName}' not found.{hint}");
        }

        // Reads with the reader's default encoding detection, while UpdateSvg encodes the text
        // back to UTF-8 before parsing.
        using var reader = new StreamReader(stream);

        return new Icon(reader.ReadToEnd());
    }

    /// <summary>
    /// Creates a new instance of the <see cref="Icon"/> class using the contents of the specified file.
    /// </summary>
    /// <param name="filePath">The path to the file containing the icon data. Cannot be null or empty.</param>
    /// <returns>An <see cref="Icon"/> instance initialized with the contents of the specified file.</returns>
    /// <exception cref="FileNotFoundException">Thrown if the file specified by <paramref name="filePath"/> does not exist.</exception>
    public static Icon FromFile(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File '{filePath}' not found.");

        return new Icon(File.ReadAllText(filePath));
    }

    #endregion

    #region Backing Methods

    private void UpdateSvg()
    {
        if (string.IsNullOrEmpty(_originalSvgContent))
        {
            _svg?.Dispose();
            _svg = null;
            IntrinsicSize = SizeF.Empty;
            return;
        }

        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(_originalSvgContent));
        _svg = new SKSvg();
        // Each call makes a new SKSvg without disposing the previous one, so the old instance
        // stays alive until it is collected.
        _svg.Load(stream);

        // Capture intrinsic size from SVG
        if (_svg.Picture != null)
        {
            // The cull rectangle of the parsed picture gives the natural size; Measure uses it and
            // Draw scales the picture from it.
            IntrinsicSize = new SizeF(_svg.Picture.CullRect.Width, _svg.Picture.CullRect.Height);
        }
        else
        {
            IntrinsicSize = SizeF.Empty;
        }
    }

    private void UpdatePaint()
    {
        _paint?.Dispose();
        _paint = new SKPaint
        {
            IsAntialias = true
        };

        // For example, an opacity of 0.5 gives an alpha of 127, because the cast truncates rather
        // than rounds.
        byte alpha = (byte)(255 * _opacity);

        if (_tintColor.HasValue)
        {
            // Apply tint color with opacity
            byte tintAlpha = (byte)(_tintColor.Value.Alpha * _opacity);
            // The tint's own alpha is multiplied by opacity, so a tint at alpha 200 with opacity
            // 0.5 ends at alpha 100.
            var baseColor = _tintColor.Value.WithAlpha(tintAlpha);

            // Colorize all non-transparent areas with tint color
            _paint.ColorFilter = SKColorFilter.CreateBlendMode(
                baseColor,
                SKBlendMode.SrcIn);
        }
        else
        {
            // Apply opacity only, keeping the original colors
            _paint.ColorFilter = SKColorFilter.CreateBlendMode(
                SKColors.White.WithAlpha(alpha),
                SKBlendMode.Modulate);
        }
    }

    private void StartRotationAnimation()
    {
        _startRotation = _rotation;
        // Progress is measured from wall-clock time, not from the accumulated deltaTime passed to
        // UpdateAnimation.
        _animationStartTime = DateTime.Now;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    /// <summary>
    /// Updates the state of any ongoing animations based on the elapsed time since the last update.
    /// </summary>
    /// <remarks>This method should be called once per animation frame to ensure smooth and accurate
    /// animation progression.</remarks>
    /// <param name="deltaTime">The amount of time, in seconds, that has elapsed since the previous update. Must be a non-negative value.</param>
    /// <returns>true if an animation is currently in progress and the object was updated; otherwise, false.</returns>
    public override bool UpdateAnimation(float deltaTime)
    {
        bool updated = base.UpdateAnimation(deltaTime);

        // Use override duration if set, otherwise use theme duration
        float duration = GetEffectiveDuration();

        // Calculate progress through animation
        double elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
        // With a zero duration progress is set to 1 directly so the animation ends at once.
        float progress = duration > 0f ? (float)Math.Clamp(elapsed / duration, 0.0, 1.0) : 1f;

        // Apply easing curve (handles None automatically with duration=0)
        float easedProgress = Common.Helpers.ApplyEasing(progress, GetEffectiveEasing());

        // Interpolate rotation
        Rotation = (1 - easedProgress) * _startRotation + easedProgress * _targetRotation;

        // Once progress reaches 1 the rotation sits exactly on the target and this control no
        // longer reports work for the frame.
        bool hasContent = progress < 1.0f;
        if (hasContent)
        {
            MarkDirty();
        }

        return updated || hasContent;
    }

    private void OnAnimationChanged(AnimationKey changedKey)
    {
        if (changedKey == AnimationKey)
        {
            // Update state when rotation animation settings change
            if (!OverrideDuration.HasValue && !OverrideEasing.HasValue)
            {
                // Restart the animation with the new settings
                StartRotationAnimation();
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Determines the preferred size of the control based on the available size.
    /// </summary>
    /// <remarks>Called by infrastructure before the final layout pass.</remarks>
    /// <param name="availableSize">The available space for the control to measure within. This size specifies the maximum width and height
    /// that the control can occupy. Must be non-negative.</param>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        // Use available size to fit within constraints
        // SVG will be scaled to fit in Arrange
        SizeF width;

        // The icon shrinks to the available space when its natural size would overflow, but it
        // never grows beyond its natural size.
        if (IntrinsicSize.IsEmpty || IntrinsicSize.Width > availableSize.Width || IntrinsicSize.Height > availableSize.Height)
            width = availableSize;
        else
            width = IntrinsicSize;

        DesiredSize = width;
    }

    /// <summary>
    /// Arranges the control and its content within the specified rectangle.
    /// </summary>
    /// <remarks>Assigns the bounds and stores the size used by the current render cache.</remarks>
    /// <param name="finalRect">The rectangle, in device-independent pixels, that defines the position and size of the control. The control
    /// will be sized and positioned to fit within this rectangle.</param>
    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible)
            return;

        // Invalidate cache if size changed
        if (Bounds.Size != finalRect.Size)
        {
            InvalidateCache();
        }

        Bounds = finalRect;
        // Assigned after Bounds so it matches the rectangle that Draw will use.
        _cachedSize = Bounds.Size;
    }

    /// <summary>
    /// Excludes the icon from hit testing.
    /// </summary>
    /// <param name="localPoint">The point to test, expressed in the control's local coordinate space.</param>
    /// <returns>Always <see langword="null"/>, so the icon never becomes the target of mouse input.</returns>
    protected internal override Control? HitTest(PointF localPoint)
    {
        return null;
    }

    /// <summary>
    /// Draws the icon on the specified Skia canvas.
    /// </summary>
    /// <param name="canvas">The canvas onto which the icon will be rendered.</param>
    public override void Draw(SKCanvas canvas)
    {
        if (_svg?.Picture == null || !Visible)
            return;

        // Every exit after this point must call Restore, including the early return for an empty
        // raster.
        canvas.Save();

        // Translate to center, rotate, translate back
        canvas.Translate(Bounds.Width / 2f, Bounds.Height / 2f);
        canvas.RotateDegrees(Rotation);
        canvas.Translate(-Bounds.Width / 2f, -Bounds.Height / 2f);

        var cullRect = _svg.Picture.CullRect;

        // Calculate scale to fit within bounds
        float scaleX = Bounds.Width / cullRect.Width;
        float scaleY = Bounds.Height / cullRect.Height;
        // The smaller scale keeps the aspect ratio. For example, a 24x24 picture in 48x32 bounds
        // gives a scale of 32/24, about 1.33, and is centred horizontally.
        float scale = Math.Min(scaleX, scaleY);

        // A picture drawn at or above its natural size stays sharp, so it is drawn directly and no
        // cache is made.
        if (scale >= 1.0f)
        {
            // Direct rendering for upscaling (sharp)
            float offsetX = (Bounds.Width - cullRect.Width * scale) / 2f;
            float offsetY = (Bounds.Height - cullRect.Height * scale) / 2f;

            var scaleMatrix = SKMatrix.CreateScale(scale, scale);
            var matrix = scaleMatrix.PostConcat(SKMatrix.CreateTranslation(offsetX, offsetY));

            canvas.DrawPicture(_svg.Picture, ref matrix, _paint);
        }
        else
        {
            // Pre-rasterize for downscaling (avoid banding)
            // Invalidate cache if parameters changed
            if (_cachedImage == null || _cachedSize != Bounds.Size ||
                _cachedTint != TintColor || _cachedOpacity != Opacity)
            {
                // Disposes the old image and bitmap before new ones are created, so the previous
                // raster is not leaked.
                InvalidateCache();

                // Rasterize at higher resolution for better quality
                int rasterWidth = (int)(Bounds.Width * 2);
                int rasterHeight = (int)(Bounds.Height * 2);

                // Bounds under half a pixel truncate to zero, and a zero-sized bitmap cannot be
                // made.
                if (rasterWidth <= 0 || rasterHeight <= 0)
                {
                    canvas.Restore();
                    return;
                }

                _cachedBitmap = new SKBitmap(rasterWidth, rasterHeight);
                using var surface = new SKCanvas(_cachedBitmap);
                surface.Clear();

                // Scale to fit in raster bitmap
                float rasterScale = scale * 2;
                float rasterOffsetX = (rasterWidth - cullRect.Width * rasterScale) / 2f;
                float rasterOffsetY = (rasterHeight - cullRect.Height * rasterScale) / 2f;

                var rasterScaleMatrix = SKMatrix.CreateScale(rasterScale, rasterScale);
                var rasterMatrix = rasterScaleMatrix.PostConcat(SKMatrix.CreateTranslation(rasterOffsetX, rasterOffsetY));

                surface.DrawPicture(_svg.Picture, ref rasterMatrix, _paint);
                _cachedImage = SKImage.FromBitmap(_cachedBitmap);
                _cachedTint = TintColor;
                _cachedOpacity = Opacity;
            }

            // Draw cached image with high-quality sampling for downscaling
            var destRect = SKRect.Create(Bounds.Width, Bounds.Height);
            var samplingOptions = new SKSamplingOptions(SKCubicResampler.Mitchell);

            // The destination rectangle covers the whole bounds because the raster already
            // contains the centring offsets, scaled by two.
            canvas.DrawImage(_cachedImage, destRect, samplingOptions, null);
        }

        canvas.Restore();
    }

    private void InvalidateCache()
    {
        _cachedImage?.Dispose();
        _cachedImage = null;
        _cachedBitmap?.Dispose();
        _cachedBitmap = null;
    }

    /// <summary>
    /// Releases all resources used by the current instance of the class.
    /// </summary>
    /// <remarks>Call this method when the instance is no longer needed to free unmanaged resources and
    /// unsubscribe from events. After disposal, the instance should not be used further. This method is typically
    /// invoked by dispose/using patterns to ensure deterministic cleanup.</remarks>
    public override void Dispose()
    {
        StyleManager.AnimationChanged -= OnAnimationChanged;
        _svg?.Dispose();
        _paint?.Dispose();
        InvalidateCache();
        base.Dispose();
    }

    #endregion
}
