/*
 * Draws a container that can have a rounded outline, a background, a drop shadow, scrolled
 * children and an auto-hiding scrollbar. The background can be a solid colour, layered gradients
 * with optional noise distortion, and a bitmap. Property setters set _paintsInvalid and call
 * MarkDirty. Draw rebuilds the cached paints, shaders and rounded rect through
 * RecreatePaintsAndShaders when that flag is set, when the inner size changes, or when the GPU
 * mode no longer matches the cached gradient image. UpdateAnimation advances fade-in, fade-out,
 * slide-in, gradient transitions and scrollbar opacity, and the Start* methods arm that state and
 * register the panel with AnimationManager. Shadow padding enlarges the bounds on each side, so
 * drawing, hit testing and scrollbar geometry all subtract it first.
 */
using syrarix.UI.Core.Common;
using SkiaSharp;
using System.Drawing;
using static syrarix.UI.Core.Common.Helpers;
using System.Linq;

namespace syrarix.UI.Core;

public class Panel : Control
{
    #region Fields

    /// <summary>
    /// Runtime shader source. It divides the pixel coordinate by resolutionX/resolutionY and sums
    /// four octaves of value noise, each octave at double the frequency and half the amplitude. It
    /// then samples baseShader at a position shifted by (n − 0.5) × distortionAmount, using the
    /// same shift on both axes. distortionScale sets how many noise cells span the rect.
    /// CreateDistortedShader must pass uniforms and a child shader under exactly these names.
    /// </summary>
    private const string DistortionSkSl = """
                                          
                                          uniform float distortionAmount;
                                          uniform float distortionScale;
                                          uniform float resolutionX;
                                          uniform float resolutionY;
                                          uniform shader baseShader;

                                          float hash(float2 p) {
                                              return fract(sin(dot(p, float2(127.1, 311.7))) * 43758.5453123);
                                          }

                                          float noise(float2 p) {
                                              float2 i = floor(p);
                                              float2 f = fract(p);
                                              float a = hash(i + float2(0,0));
                                              float b = hash(i + float2(1,0));
                                              float c = hash(i + float2(0,1));
                                              float d = hash(i + float2(1,1));
                                              float2 u = f * f * (3.0 - 2.0 * f);
                                              return mix(a, b, u.x) + (c - a) * u.y * (1.0 - u.x) + (d - b) * u.x * u.y;
                                          }

                                          float fbm(float2 p) {
                                              float value = 0.0;
                                              float amplitude = 0.5;
                                              for (int i = 0; i < 4; i++) {
                                                  value += amplitude * noise(p);
                                                  p *= 2.0;
                                                  amplitude *= 0.5;
                                              }
                                              return value;
                                          }

                                          half4 main(float2 coord) {
                                              float2 uv = coord / float2(resolutionX, resolutionY);
                                              float n = fbm(uv * distortionScale);
                                              float2 distortedUV = uv + float2(n - 0.5, n - 0.5) * distortionAmount;
                                              return baseShader.eval(distortedUV * float2(resolutionX, resolutionY));
                                          }

                                          """;

    /// <summary>
    /// Shared by every panel. GetDistortionEffect compiles the effect once with double-checked
    /// locking. The flag is set even when compilation fails, so a failure is not retried and
    /// _distortionEffect stays null.
    /// </summary>
    private static bool _distortionEffectInitialized = false;
    private static SKRuntimeEffect? _distortionEffect;
    private static readonly object DistortionEffectLock = new();

    private float _cornerRadius = 0f;
    /// <summary>
    /// Used as per-corner radii in place of CornerRadius only when the array has exactly four
    /// points. Any other length falls back to the single radius.
    /// </summary>
    private SKPoint[]? _cornerRadii;
    /// <summary>
    /// Drawn directly on every Draw, stretched to the inner rect, rather than baked into the cached
    /// shader. This is why its setter only marks the panel dirty.
    /// </summary>
    private SKBitmap? _backgroundBitmap;
    private GradientType _backgroundGradientType = GradientType.None;
    private SKShaderTileMode _gradientTileMode = SKShaderTileMode.Clamp;
    private bool _enableGradientDistortion = false;

    /// <summary>
    /// Fade and slide progress values run from 0 to 1. UpdateAnimation advances each by deltaTime
    /// divided by the effective duration.
    /// </summary>
    private bool _isFadingIn = false;
    private float _fadeInProgress = 0f;
    private bool _isFadingOut = false;
    private float _fadeOutProgress = 0f;
    /// <summary>
    /// Set by StartFadeOut and invoked once when the fade-out finishes. UpdateAnimation clears the
    /// field before invoking, so a callback that starts another fade-out keeps its new callback.
    /// </summary>
    private Action? _onFadeOutComplete;
    private bool _isDisposed = false;
    private bool _isSlidingIn = false;
    private float _slideInProgress = 0f;
    /// <summary>
    /// The gradient transition is timed against this wall-clock start with DateTime.Now, not by
    /// summing deltaTime.
    /// </summary>
    private DateTime _gradientAnimationStartTime;

    private bool _enableDropShadow = false;
    private SKColor _shadowColor = SKColors.Red;
    /// <summary>
    /// Becomes true once ShadowColor is assigned. After that, theme changes to ColorKey.PanelShadow
    /// no longer replace the colour.
    /// </summary>
    private bool _shadowColorOverridden;

    /// <summary>
    /// Set in Arrange to the lowest child bottom minus Padding.Top. It drives the maximum scroll
    /// offset and the thumb size.
    /// </summary>
    protected float _contentHeight = 0f;
    
    /// <summary>
    /// Widens the thumb's hit rect by this many pixels on each horizontal side, so a narrow thumb
    /// is easier to grab.
    /// </summary>
    private const float ScrollbarHitPadding = 4f;
    /// <summary>
    /// Scrollbar fade state. The opacity eases from _startOpacity toward _targetOpacity, with
    /// elapsed time measured from _fadeStartTime.
    /// </summary>
    private float _scrollbarOpacity = 0f;
    private float _targetOpacity = 0f;
    private float _startOpacity = 0f;
    private DateTime _fadeStartTime;
    /// <summary>
    /// Drag anchors. The thumb moves by the mouse's Y distance from _dragStartY, and that distance
    /// is applied to the offset captured at mouse down.
    /// </summary>
    private bool _isDraggingScrollbar = false;
    private float _dragStartY = 0f;
    private float _dragStartOffset = 0f;

    /// <summary>
    /// Cached drawing objects. RecreatePaintsAndShaders rebuilds them together, and Dispose
    /// releases them.
    /// </summary>
    private SKPaint? _backgroundPaint;
    /// <summary>
    /// Snapshot behind the rasterized gradient shader. It is kept here so it can be disposed when
    /// replaced. Draw also compares its texture backing with the current GPU pass.
    /// </summary>
    private SKImage? _gradientLayerImage;
    /// <summary>
    /// Gradients are rasterized at half size; for example, a 400×300 inner rect becomes a 200×150
    /// image.
    /// </summary>
    private const float GradientLayerScale = 0.5f;
    private SKShader? _cachedShader;
    private SKImageFilter? _shadowFilter;
    private SKImageFilter? _shadowOnlyFilter;
    private SKPaint? _scrollbarPaint;
    private SKPaint? _opacityLayerPaint;
    private SKRoundRect? _cachedRoundRect;

    #endregion

    #region Properties

    public float CornerRadius
    {
        get => _cornerRadius;
        set
        {
            // Equal values are skipped so that an unchanged assignment does not force paints and
            // shaders to be rebuilt. Most setters below follow the same pattern.
            if (_cornerRadius != value)
            {
                _cornerRadius = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    public SKPoint[]? CornerRadii
    {
        get => _cornerRadii;
        // This setter does not compare values, so any assignment, even of the same array, forces a
        // rebuild. Mutating the array without reassigning it does not.
        set
        {
            _cornerRadii = value;
            _paintsInvalid = true;
            MarkDirty();
        }
    }

    public SKBitmap? BackgroundBitmap
    {
        get => _backgroundBitmap;
        set
        {
            _backgroundBitmap = value;
            MarkDirty();
        }
    }

    private SKColor _backgroundColor = SKColors.Transparent;

    public virtual SKColor BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            if (_backgroundColor != value)
            {
                _backgroundColor = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Read only when GradientConfigs is empty, BackgroundGradientType is not None and there are at
    /// least two colours. Editing these lists in place does not set _paintsInvalid.
    /// </summary>
    public List<SKColor> GradientColors { get; set; } = new();
    public List<float> GradientPositions { get; set; } = new();

    public GradientType BackgroundGradientType
    {
        get => _backgroundGradientType;
        set
        {
            if (_backgroundGradientType != value)
            {
                _backgroundGradientType = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Start, End and Center are fractions of the inner rect: (0,0) is its top-left corner and
    /// (0,1) its bottom-left corner.
    /// </summary>
    private SKPoint _gradientStart = new(0f, 0f);

    public SKPoint GradientStart
    {
        get => _gradientStart;
        set
        {
            if (_gradientStart != value)
            {
                _gradientStart = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    private SKPoint _gradientEnd = new(0f, 1f);

    public SKPoint GradientEnd
    {
        get => _gradientEnd;
        set
        {
            if (_gradientEnd != value)
            {
                _gradientEnd = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    private SKPoint _gradientCenter = new(0.5f, 0.5f);

    public SKPoint GradientCenter
    {
        get => _gradientCenter;
        set
        {
            if (_gradientCenter != value)
            {
                _gradientCenter = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Multiplies half the inner rect's diagonal to get the radial gradient's pixel radius.
    /// </summary>
    private float _gradientRadius = 1f;

    public float GradientRadius
    {
        get => _gradientRadius;
        set
        {
            if (_gradientRadius != value)
            {
                _gradientRadius = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    public SKShaderTileMode GradientTileMode
    {
        get => _gradientTileMode;
        set
        {
            if (_gradientTileMode != value)
            {
                _gradientTileMode = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Distorts the whole composed background shader. GradientType.Distorted instead distorts a
    /// single gradient layer.
    /// </summary>
    public bool EnableGradientDistortion
    {
        get => _enableGradientDistortion;
        set
        {
            if (_enableGradientDistortion != value)
            {
                _enableGradientDistortion = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    private float _distortionAmount = 0.1f;

    public float DistortionAmount
    {
        get => _distortionAmount;
        set
        {
            if (_distortionAmount != value)
            {
                _distortionAmount = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    private float _distortionScale = 5.0f;

    public float DistortionScale
    {
        get => _distortionScale;
        set
        {
            if (_distortionScale != value)
            {
                _distortionScale = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    private SKBlendMode _distortionBlendMode = SKBlendMode.Modulate;

    public SKBlendMode DistortionBlendMode
    {
        get => _distortionBlendMode;
        set
        {
            if (_distortionBlendMode != value)
            {
                _distortionBlendMode = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    private float _opacity = 1f;

    /// <summary>
    /// Below 1, Draw renders into a save layer and masks it with a DstIn fill. The value is not
    /// baked into any paint, so the setter only marks the panel dirty.
    /// </summary>
    public float Opacity
    {
        get => _opacity;
        set
        {
            if (_opacity != value)
            {
                _opacity = value;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Opacity captured when a fade-out starts, so that fading a half-transparent panel begins from
    /// that level rather than from 1.
    /// </summary>
    private float _fadeOutStartOpacity = 1f;

    private bool _forceHighContrast;

    /// <summary>
    /// Draws the plain background colour without its gradient layers (see
    /// <see cref="Behaviour.HighContrast"/>).
    /// </summary>
    public bool ForceHighContrast
    {
        get => _forceHighContrast;
        set
        {
            if (_forceHighContrast != value)
            {
                _forceHighContrast = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// When this list is non-empty it replaces the single-gradient properties. Replace it through
    /// SetGradientConfigs, because direct edits do not set _paintsInvalid.
    /// </summary>
    public List<GradientConfig> GradientConfigs { get; } = new();
    /// <summary>
    /// The configs faded from during a transition. A fraction of 1 means no transition is running.
    /// </summary>
    private List<GradientConfig> _previousGradientConfigs = new();
    private float _gradientTransitionFraction = 1.0f;

    private float _shadowDx = 2f;
    private float _shadowDy = 2f;
    private float _shadowSigmaX = 2f;
    private float _shadowSigmaY = 2f;

    public bool EnableDropShadow
    {
        get => _enableDropShadow;
        set
        {
            if (_enableDropShadow != value)
            {
                _enableDropShadow = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    public float ShadowDx
    {
        get => _shadowDx;
        set
        {
            if (_shadowDx != value)
            {
                _shadowDx = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    public float ShadowDy
    {
        get => _shadowDy;
        set
        {
            if (_shadowDy != value)
            {
                _shadowDy = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    public float ShadowSigmaX
    {
        get => _shadowSigmaX;
        set
        {
            if (_shadowSigmaX != value)
            {
                _shadowSigmaX = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    public float ShadowSigmaY
    {
        get => _shadowSigmaY;
        set
        {
            if (_shadowSigmaY != value)
            {
                _shadowSigmaY = value;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    public SKColor ShadowColor
    {
        get => _shadowColor;
        set
        {
            if (_shadowColor != value)
            {
                _shadowColor = value;
                _shadowColorOverridden = true;
                _paintsInvalid = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// When false, a point over the panel that hits no child returns null from HitTest instead of
    /// the panel.
    /// </summary>
    public bool HitTestBackground { get; set; } = true;

    public bool IsScrollable { get; set; }
    public bool AutoHideScrollbar { get; set; } = true;
    private float ScrollbarWidth { get; set; } = 8f;
    private float ScrollbarCornerRadius { get; set; } = 4f;
    /// <summary>
    /// InactiveTime is the number of seconds without interaction before the scrollbar fades out.
    /// TriggerWidth is the strip at the right edge where hovering brings it back.
    /// </summary>
    private float InactiveTime { get; set; } = 1.2f;
    private float TriggerWidth { get; set; } = 25f;
    public float VerticalScrollOffset { get; set; }
    private SKColor ScrollbarTrackColor { get; set; }
    private SKColor ScrollbarThumbColor { get; set; }
    /// <summary>
    /// Horizontal shift applied during the slide-in. It starts at the inner width and reaches 0.
    /// </summary>
    private float SlideOffset { get; set; }

    private DateTime _lastInteractionTime = DateTime.MinValue;
    /// <summary>
    /// Pixels scrolled per unit of wheel delta, so a delta of 1 scrolls 30 pixels.
    /// </summary>
    private float _scrollSpeed = 30f;

    /// <summary>
    /// Starts true so the first Draw builds the paints. _lastRenderSize lets Draw detect a change
    /// in inner size.
    /// </summary>
    private bool _paintsInvalid = true;
    private SizeF _lastRenderSize = SizeF.Empty;

    #endregion

    #region Constructor

    /// <summary>
    /// Subscribes to StyleManager's colour and animation events. Dispose removes both handlers.
    /// </summary>
    public Panel()
    {
        _shadowColor = StyleManager.GetColor(ColorKey.PanelShadow);
        ScrollbarTrackColor = StyleManager.GetColor(ColorKey.PanelScrollbarTrack);
        ScrollbarThumbColor = StyleManager.GetColor(ColorKey.PanelScrollbarThumb);
        StyleManager.ColorChanged += OnColorChanged;
        StyleManager.AnimationChanged += OnAnimationChanged;

        AnimationKey = AnimationKey.Default;
    }

    #endregion

    #region Event Handlers

    protected override bool HandlesMouseWheel => true;

    protected override void OnMouseWheel(MouseEvent e)
    {
        // Ignores the wheel when the panel is not scrollable or the content fits, so the event
        // stays unhandled and can reach other controls.
        if (!IsScrollable || GetMaxVerticalScroll() <= 0f)
            return;

        float deltaY = e.Delta * _scrollSpeed;

        // A positive delta scrolls up. With an offset of 100 and a delta of 1, the new offset is
        // 70, clamped to [0, max scroll].
        float newOffset = VerticalScrollOffset - deltaY;
        VerticalScrollOffset = Math.Clamp(newOffset, 0f, GetMaxVerticalScroll());
        e.Handled = true;
        MarkDirty();
    }

    protected override bool HandlesMouseDown => true;

    protected override void OnMouseDown(MouseEvent e)
    {
        // Only starts a drag when the scrollbar can be used and the press lands on the thumb.
        // CaptureMouse here is paired with ReleaseMouse in OnMouseUp.
        if (!IsScrollbarInteractive()) return;

        if (IsOverScrollbarThumb(e.Location))
        {
            _isDraggingScrollbar = true;
            _dragStartY = e.Location.Y;
            _dragStartOffset = VerticalScrollOffset;
            e.Handled = true;
            CaptureMouse();

            _lastInteractionTime = DateTime.Now;
        }
    }

    protected override bool HandlesMouseUp => true;

    protected override void OnMouseUp(MouseEvent e)
    {
        if (_isDraggingScrollbar)
        {
            _isDraggingScrollbar = false;
            ReleaseMouse();
            e.Handled = true;
            _lastInteractionTime = DateTime.Now;
        }
    }

    protected override bool HandlesMouseMove => true;

    /// <summary>
    /// Hovering in the right TriggerWidth strip, or dragging, refreshes the interaction time. It
    /// restarts the fade toward full opacity only when the target is not already 1, so repeated
    /// moves do not reset the fade clock.
    /// </summary>
    protected override void OnMouseMove(MouseEvent e)
    {
        if (!IsScrollable) return;

        var mouseX = e.Location.X;
        var mouseY = e.Location.Y;

        var overPanel = mouseX >= Bounds.Width - TriggerWidth && mouseX < Bounds.Width && mouseY >= 0 &&
                        mouseY < Bounds.Height;

        if (GetMaxVerticalScroll() > 0f)
        {
            if (overPanel || _isDraggingScrollbar)
            {
                _lastInteractionTime = DateTime.Now;
                if (_targetOpacity != 1f)
                {
                    _startOpacity = _scrollbarOpacity;
                    _fadeStartTime = DateTime.Now;
                    _targetOpacity = 1f;
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();
                }
            }
        }

        if (_isDraggingScrollbar)
        {
            // Maps mouse travel over the thumb's free track onto the scroll range. For example,
            // with a 200-pixel view, a 50-pixel thumb and a maximum of 600, each pixel moved
            // scrolls 4.
            float deltaY = mouseY - _dragStartY;
            float thumbH = GetThumbHeight();
            float viewH = GetViewHeight();

            // Stops when the thumb fills the view, because the free track would be zero or
            // negative.
            if (thumbH >= viewH) return;

            float trackH = viewH - thumbH;
            float maxOffset = GetMaxVerticalScroll();
            float scrollDelta = deltaY * (maxOffset / trackH);
            float newOffset = _dragStartOffset + scrollDelta;

            VerticalScrollOffset = Math.Clamp(newOffset, 0f, maxOffset);
            e.Handled = true;
            MarkDirty();
        }
    }

    /// <summary>
    /// When the style's animation for this panel's key changes, running gradient and scrollbar
    /// fades restart their clocks so they finish under the new timing. Panels with an override
    /// duration or easing ignore the change.
    /// </summary>
    private void OnAnimationChanged(AnimationKey changedKey)
    {
        if (changedKey != AnimationKey) return;

        if (OverrideDuration != null || OverrideEasing != null) return;

        if (_gradientTransitionFraction < 1f)
        {
            _gradientAnimationStartTime = DateTime.Now;
            MarkDirty();
        }

        if (_scrollbarOpacity != _targetOpacity)
        {
            _fadeStartTime = DateTime.Now;
            MarkDirty();
        }
    }

    #endregion

    #region Update Animation

    /// <summary>
    /// Returns true while any animation is still running: the base class's, a fade or slide, the
    /// gradient transition or the scrollbar.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        var baseAnimation = base.UpdateAnimation(deltaTime);

        var animatingFadeParams = false;

        if (_isFadingIn)
        {
            // For example, with a 0.2 s duration and a deltaTime of 0.05, progress grows by 0.25
            // per tick and the fade finishes on the fourth tick.
            _fadeInProgress += deltaTime / GetEffectiveDuration();

            if (_fadeInProgress >= 1f)
            {
                _fadeInProgress = 1f;
                _isFadingIn = false;
                Opacity = 1f;
            }
            else
            {
                Opacity = ApplyEasing(_fadeInProgress, GetEffectiveEasing());
            }

            MarkDirty();
            animatingFadeParams = true;
        }

        if (_isFadingOut)
        {
            _fadeOutProgress += deltaTime / GetEffectiveDuration();

            if (_fadeOutProgress >= 1f)
            {
                _fadeOutProgress = 1f;
                Opacity = 0f;
                _isFadingOut = false;
                // The callback is copied and cleared before it is invoked, so if it starts a new
                // fade-out, its new callback is not wiped afterwards.
                var callback = _onFadeOutComplete;
                _onFadeOutComplete = null;
                MarkDirty();
                callback?.Invoke();
            }
            else
            {
                // Scales down from the captured opacity: a start of 0.8 with an eased progress of
                // 0.25 gives 0.6.
                Opacity = _fadeOutStartOpacity *
                          (1f - ApplyEasing(_fadeOutProgress, GetEffectiveEasing()));
                MarkDirty();
            }

            animatingFadeParams = true;
        }

        if (_isSlidingIn)
        {
            _slideInProgress += deltaTime / GetEffectiveDuration();

            if (_slideInProgress >= 1.0f)
            {
                _slideInProgress = 1.0f;
                _isSlidingIn = false;
                SlideOffset = 0f;
            }
            else
            {
                var easedProgress = ApplyEasing(_slideInProgress, GetEffectiveEasing());
                var shadowPadding = GetShadowPadding();
                var panelWidth = Bounds.Width - shadowPadding.Left - shadowPadding.Right;
                // The panel starts one inner width to the right and moves left. With a 300-pixel
                // width and an eased progress of 0.5, it is shifted 150 pixels.
                SlideOffset = panelWidth * (1.0f - easedProgress);
            }

            MarkDirty();

            animatingFadeParams = true;
        }

        var animatingGradientParams = false;

        // Uses wall-clock time over six times the effective duration. The stored fraction is the
        // eased value, and the check on the next tick tests that eased value.
        if (_gradientTransitionFraction < 1.0f)
        {
            var elapsedSeconds = (DateTime.Now - _gradientAnimationStartTime).TotalSeconds;
            var duration = GetEffectiveDuration() * 6f;
            var fraction = (float)Math.Clamp(elapsedSeconds / duration, 0.0, 1.0);
            var easedFraction = ApplyEasing(fraction, GetEffectiveEasing());

            _gradientTransitionFraction = easedFraction;

            animatingGradientParams = fraction < 1.0f;

            _paintsInvalid = true;
            MarkDirty();
        }

        // Panels that are not scrollable return here and never run the scrollbar fade logic.
        if (!IsScrollable) return baseAnimation || animatingGradientParams || animatingFadeParams;

        var animatingScrollParams = false;

        // After InactiveTime seconds with no interaction, and when not dragging, the scrollbar
        // starts fading toward 0 from its current opacity.
        if ((DateTime.Now - _lastInteractionTime).TotalSeconds > InactiveTime && _targetOpacity != 0f &&
            !_isDraggingScrollbar)
        {
            _startOpacity = _scrollbarOpacity;
            _fadeStartTime = DateTime.Now;
            _targetOpacity = 0f;
        }

        var opacityChanged = false;
        if (_scrollbarOpacity != _targetOpacity)
        {
            var elapsedSeconds = (DateTime.Now - _fadeStartTime).TotalSeconds;
            var duration = GetEffectiveDuration();
            var fraction = (float)Math.Clamp(elapsedSeconds / duration, 0.0, 1.0);
            var easedFraction = ApplyEasing(fraction, GetEffectiveEasing());
            // For example, with a start of 0, a target of 1, a 0.2 s duration and 0.1 s elapsed,
            // the raw fraction is 0.5 and the opacity becomes the eased value of 0.5.
            var newOpacity = _startOpacity + easedFraction * (_targetOpacity - _startOpacity);

            if (newOpacity != _scrollbarOpacity)
            {
                _scrollbarOpacity = newOpacity;
                opacityChanged = true;
            }

            animatingScrollParams = fraction < 1.0f;
        }

        // Reports animating while the scrollbar is visible at all, so this method keeps being
        // called and the inactivity check can start the fade-out.
        animatingScrollParams |= _scrollbarOpacity > 0f;

        if (opacityChanged || animatingGradientParams)
        {
            MarkDirty();
        }

        return baseAnimation || animatingScrollParams || animatingGradientParams || animatingFadeParams;
    }

    #endregion

    #region Scrollbar Helpers

    /// <summary>
    /// Height inside both the shadow padding and the panel padding. For example, a 300-pixel bounds
    /// with no shadow and 10-pixel top and bottom padding gives 280.
    /// </summary>
    private float GetViewHeight()
    {
        var shadowPadding = GetShadowPadding();
        return Bounds.Height - shadowPadding.Top - shadowPadding.Bottom - Padding.Top - Padding.Bottom;
    }

    protected float GetMaxVerticalScroll()
    {
        // Never negative. Content 500 pixels tall in a 280-pixel view gives 220; content shorter
        // than the view gives 0.
        return Math.Max(0f, _contentHeight - GetViewHeight());
    }

    private float GetThumbHeight()
    {
        var trackRect = GetScrollbarTrackRect();
        var visibleHeight = trackRect.Height;
        var totalHeight = _contentHeight;
        var trackHeight = visibleHeight;

        // Returns 0 when the content fits the track, which tells GetScrollbarThumbRect to return
        // an empty rect.
        if (totalHeight <= trackHeight) return 0f;

        // The thumb length is proportional to the visible fraction, with a minimum of 20. A
        // 280-pixel track over 560 pixels of content gives 140.
        var thumbHeight = (float)Math.Max(20f, trackHeight * (trackHeight / totalHeight));
        return thumbHeight;
    }

    private float GetThumbY()
    {
        var trackRect = GetScrollbarTrackRect();
        var totalTrackHeight = trackRect.Height;
        var maxScroll = GetMaxVerticalScroll();

        if (maxScroll <= 0f) return trackRect.Top;

        var thumbHeight = GetThumbHeight();
        var scrollRatio = VerticalScrollOffset / maxScroll;
        // For example, an offset of 110 of 220 is a ratio of 0.5. With a 280-pixel track, a
        // 140-pixel thumb and a track top of 10, the thumb top is 10 + 0.5 × 140 = 80.
        return trackRect.Top + scrollRatio * (totalTrackHeight - thumbHeight);
    }

    /// <summary>
    /// In coordinates inside the shadow padding, before SlideOffset is applied. The track is flush
    /// with the inner right edge, ignores Padding.Right, and spans the padded height.
    /// </summary>
    private SKRect GetScrollbarTrackRect()
    {
        var shadowPadding = GetShadowPadding();
        var width = Bounds.Width - shadowPadding.Left - shadowPadding.Right;
        var height = Bounds.Height - shadowPadding.Top - shadowPadding.Bottom;
        var top = Padding.Top;
        var availableHeight = height - Padding.Top - Padding.Bottom;

        var left = width - ScrollbarWidth;

        return new SKRect(left, top, left + ScrollbarWidth, top + availableHeight);
    }

    private SKRect GetScrollbarThumbRect()
    {
        var trackRect = GetScrollbarTrackRect();
        var thumbY = GetThumbY();
        var thumbH = GetThumbHeight();

        if (thumbH <= 0) return SKRect.Empty;

        return new SKRect(trackRect.Left, thumbY, trackRect.Right, thumbY + thumbH);
    }

    /// <summary>
    /// Expects a point in the panel's own coordinates, including the shadow padding.
    /// GetScrollbarThumbHitRect supplies the shifted rect.
    /// </summary>
    private bool IsOverScrollbarThumb(PointF point)
    {
        var hitRect = GetScrollbarThumbHitRect();
        return !hitRect.IsEmpty &&
               point.X >= hitRect.Left &&
               point.X < hitRect.Right &&
               point.Y >= hitRect.Top &&
               point.Y < hitRect.Bottom;
    }

    /// <summary>
    /// With AutoHideScrollbar on, a scrollbar that has fully faded out cannot be grabbed.
    /// </summary>
    private bool IsScrollbarInteractive()
    {
        return IsScrollable &&
               GetMaxVerticalScroll() > 0f &&
               (!AutoHideScrollbar || _scrollbarOpacity > 0f);
    }

    /// <summary>
    /// Exposes the scroll range to tests.
    /// </summary>
    internal float MaxVerticalScrollForTests => GetMaxVerticalScroll();

    internal bool HitTestScrollbar(PointF localPoint)
    {
        return IsScrollbarInteractive() &&
               HasRoomForScrollbar() &&
               IsOverScrollbarThumb(localPoint);
    }

    /// <summary>
    /// False when the panel has no area, or when it is narrower than the scrollbar and the track's
    /// left edge would be negative.
    /// </summary>
    internal bool HasRoomForScrollbar()
    {
        if (Bounds.Width <= 0f || Bounds.Height <= 0f)
        {
            return false;
        }

        var trackRect = GetScrollbarTrackRect();
        return trackRect.Left >= 0f && trackRect.Bottom > trackRect.Top;
    }

    /// <summary>
    /// Paints only the scrollbar, using the same shadow and slide translation as Draw, for a caller
    /// that draws it separately.
    /// </summary>
    internal void DrawScrollbarOverlay(SKCanvas canvas)
    {
        if (!IsScrollable || GetMaxVerticalScroll() <= 0f || !HasRoomForScrollbar())
        {
            return;
        }

        var shadowPadding = GetShadowPadding();
        canvas.Save();
        canvas.Translate(shadowPadding.Left + SlideOffset, shadowPadding.Top);
        PaintScrollbar(canvas);
        canvas.Restore();
    }

    private void PaintScrollbar(SKCanvas canvas)
    {
        // With auto-hide off, the scrollbar is fully visible whenever scrolling is possible.
        // _scrollbarPaint is null until paints have first been built.
        var scrollbarAlpha = AutoHideScrollbar ? _scrollbarOpacity : GetMaxVerticalScroll() > 0f ? 1f : 0f;
        if (!IsScrollable || scrollbarAlpha <= 0f || _scrollbarPaint is null) return;

        // The fade multiplies the theme colour's alpha: an opacity of 0.5 on a track alpha of 200
        // gives 100.
        _scrollbarPaint.Color = ScrollbarTrackColor.WithAlpha((byte)(scrollbarAlpha * ScrollbarTrackColor.Alpha));
        canvas.DrawRoundRect(GetScrollbarTrackRect(), ScrollbarCornerRadius, ScrollbarCornerRadius, _scrollbarPaint);

        _scrollbarPaint.Color = ScrollbarThumbColor.WithAlpha((byte)(scrollbarAlpha * ScrollbarThumbColor.Alpha));
        canvas.DrawRoundRect(GetScrollbarThumbRect(), ScrollbarCornerRadius, ScrollbarCornerRadius, _scrollbarPaint);
    }

    private SKRect GetScrollbarThumbHitRect()
    {
        var thumbRect = GetScrollbarThumbRect();
        if (thumbRect.IsEmpty)
            return SKRect.Empty;

        var padding = GetShadowPadding();
        // Converts the thumb rect from inner to panel coordinates by adding the shadow padding and
        // SlideOffset. It widens the rect horizontally by ScrollbarHitPadding and clamps it to the
        // panel's width.
        return new SKRect(
            Math.Max(0f, thumbRect.Left + padding.Left + SlideOffset - ScrollbarHitPadding),
            thumbRect.Top + padding.Top,
            Math.Min(Bounds.Width, thumbRect.Right + padding.Left + SlideOffset + ScrollbarHitPadding),
            thumbRect.Bottom + padding.Top);
    }

    #endregion

    #region Layout & Measurement

    /// <summary>
    /// Children keep the positions in their Bounds and are measured with unbounded space unless
    /// they have a fixed size. The panel's content size reaches the farthest child edge. For
    /// example, a child at X 20 and 100 pixels wide, with 8-pixel side padding and no shadow, gives
    /// 136. Fixed sizes override this, and the result is clamped to the available size.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        var maxW = 0f;
        var maxH = 0f;
        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            var childAvailable = new SizeF(
                child.FixedWidth ?? float.PositiveInfinity,
                child.FixedHeight ?? float.PositiveInfinity);
            child.Measure(childAvailable);

            var childW = child.FixedWidth ?? child.DesiredSize.Width;
            var childH = child.FixedHeight ?? child.DesiredSize.Height;

            maxW = Math.Max(maxW, child.Bounds.X + childW);
            maxH = Math.Max(maxH, child.Bounds.Y + childH);
        }

        var shadowPadding = GetShadowPadding();
        var contentW = maxW + Padding.Left + Padding.Right + shadowPadding.Left + shadowPadding.Right;
        var contentH = maxH + Padding.Top + Padding.Bottom + shadowPadding.Top + shadowPadding.Bottom;

        var w = FixedWidth ?? contentW;
        var h = FixedHeight ?? contentH;
        DesiredSize = new SizeF(Math.Min(w, availableSize.Width), Math.Min(h, availableSize.Height));
    }

    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;
        Bounds = finalRect;
        // Content height is recomputed on every arrange, from each visible child's bottom edge at
        // its current position and measured size.
        _contentHeight = 0f;
        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            var childRect = new RectangleF(
                child.Bounds.X,
                child.Bounds.Y,
                child.FixedWidth ?? child.DesiredSize.Width,
                child.FixedHeight ?? child.DesiredSize.Height);
            child.Arrange(childRect);
            _contentHeight = Math.Max(_contentHeight, childRect.Bottom);
        }

        _contentHeight -= Padding.Top;

        if (IsScrollable)
        {
            // Reclamps the offset so that content which shrank does not leave the view scrolled
            // past its end.
            VerticalScrollOffset = Math.Clamp(VerticalScrollOffset, 0f, GetMaxVerticalScroll());
        }
    }

    #endregion

    #region Shadow Padding & Hit Testing

    public override Padding GetShadowPadding()
    {
        // A disabled shadow takes no space. Otherwise each side gets three sigma of blur plus the
        // offset on the side it points to. A dx of 2, a dy of 2 and sigmas of 2 give 6 left, 6
        // top, 8 right and 8 bottom.
        if (!EnableDropShadow) return new Padding(0f);
        var blurMargin = 3f;
        float shadowBlurX = blurMargin * ShadowSigmaX;
        float shadowBlurY = blurMargin * ShadowSigmaY;
        return new Padding(
            Math.Max(0, -ShadowDx) + shadowBlurX,
            Math.Max(0, -ShadowDy) + shadowBlurY,
            Math.Max(0, ShadowDx) + shadowBlurX,
            Math.Max(0, ShadowDy) + shadowBlurY);
    }

    /// <summary>
    /// The point is in panel coordinates. The scrollbar thumb is tested first, so it wins over
    /// children. Children are then tested from last to first, so those drawn later are preferred.
    /// The child point removes the shadow padding and the slide, and adds the scroll offset.
    /// </summary>
    protected internal override Control? HitTest(PointF point)
    {
        if (!Visible) return null;
        if (point.X < 0 || point.X >= Bounds.Width || point.Y < 0 || point.Y >= Bounds.Height) return null;

        var shadowPadding = GetShadowPadding();
        var localX = point.X - shadowPadding.Left;
        var localY = point.Y - shadowPadding.Top;

        if (IsScrollbarInteractive() && IsOverScrollbarThumb(point))
        {
            return this;
        }

        var baseX = localX - SlideOffset;
        var childPoint = new PointF(baseX, localY + VerticalScrollOffset);
        for (var i = Children.Count - 1; i >= 0; i--)
        {
            var child = Children[i];
            if (childPoint.X < child.Bounds.Left || childPoint.X >= child.Bounds.Right ||
                childPoint.Y < child.Bounds.Top || childPoint.Y >= child.Bounds.Bottom) continue;
            // Converts to the child's local coordinates, matching the translation Draw uses before
            // calling child.Draw.
            var childLocalPoint = new PointF(childPoint.X - child.Bounds.Left, childPoint.Y - child.Bounds.Top);
            var hit = child.HitTest(childLocalPoint);
            if (hit != null) return hit;
        }

        return HitTestBackground ? this : null;
    }

    #endregion

    #region Drawing

    private void RecreatePaintsAndShaders(SKRect innerRect)
    {
        // Disposes the previous paints, filters and composed shader before building new ones. Only
        // the shader and filters are reset to null, because they may not be recreated.
        _backgroundPaint?.Dispose();
        _shadowFilter?.Dispose();
        _shadowOnlyFilter?.Dispose();
        _cachedShader?.Dispose();
        _scrollbarPaint?.Dispose();
        _opacityLayerPaint?.Dispose();
        _shadowFilter = null;
        _shadowOnlyFilter = null;
        _cachedShader = null;
        _backgroundPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        if (EnableDropShadow)
        {
            // Two filters: _shadowFilter draws the shadow together with the shape, while
            // _shadowOnlyFilter draws just the shadow. Draw uses the second outside the clip.
            _shadowFilter = SKImageFilter.CreateDropShadow(
                ShadowDx, ShadowDy, ShadowSigmaX, ShadowSigmaY, ShadowColor);
            _shadowOnlyFilter = SKImageFilter.CreateDropShadowOnly(
                ShadowDx, ShadowDy, ShadowSigmaX, ShadowSigmaY, ShadowColor);
        }

        _backgroundPaint.ImageFilter = _shadowFilter;

        _scrollbarPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        // A DstIn fill with black at an alpha equal to Opacity multiplies the layer's alpha by the
        // opacity.
        _opacityLayerPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            BlendMode = SKBlendMode.DstIn,
            Color = SKColors.Black
        };

        // The rounded rect object is reused across rebuilds and only reset to the new inner rect
        // and radii.
        _cachedRoundRect ??= new SKRoundRect();

        if (CornerRadii is { Length: 4 })
        {
            _cachedRoundRect.SetRectRadii(innerRect, CornerRadii);
        }
        else if (CornerRadius > 0f)
        {
            _cachedRoundRect.SetRect(innerRect, CornerRadius, CornerRadius);
        }
        else
        {
            _cachedRoundRect.SetRect(innerRect);
        }

        var layeredShaders = new List<SKShader>();

        // High contrast suppresses every gradient layer. Without a shader layer, the background is
        // drawn from the paint colour alone.
        var needsShaderLayer = !ForceHighContrast &&
            (GradientConfigs.Count > 0 || (BackgroundGradientType != GradientType.None &&
                                           GradientColors.Count >= 2));

        // The background colour becomes the bottom layer only when gradients exist, so the
        // gradients compose over it.
        if (BackgroundColor.Alpha > 0 && needsShaderLayer)
        {
            layeredShaders.Add(SKShader.CreateColor(BackgroundColor));
        }

        if (needsShaderLayer && GradientConfigs.Count > 0)
        {
            // Interpolates pairwise by index only when the old and new lists have the same count.
            // Otherwise the new configs are drawn as they are. The interpolating branch does not
            // skip configs with fewer than two colours.
            if (_gradientTransitionFraction < 1.0f && _previousGradientConfigs.Count == GradientConfigs.Count)
            {
                for (int j = 0; j < GradientConfigs.Count; j++)
                {
                    var prev = _previousGradientConfigs[j];
                    var next = GradientConfigs[j];
                    var interpolated = InterpolateGradientConfigs(prev, next, _gradientTransitionFraction);
                    var shader = CreateGradientShader(interpolated, innerRect);
                    if (shader != null) layeredShaders.Add(shader);
                }
            }
            else
            {
                foreach (var config in GradientConfigs)
                {
                    if (config.Colors.Count < 2) continue;
                    var shader = CreateGradientShader(config, innerRect);
                    if (shader != null) layeredShaders.Add(shader);
                }
            }
        }
        else if (needsShaderLayer)
        {
            // Wraps the single-gradient properties in a config that shares the same colour and
            // position lists.
            var config = new GradientConfig
            {
                Type = BackgroundGradientType,
                Colors = GradientColors,
                Positions = GradientPositions,
                Start = GradientStart,
                End = GradientEnd,
                Center = GradientCenter,
                Radius = GradientRadius,
                TileMode = GradientTileMode
            };
            var shader = CreateGradientShader(config, innerRect);
            if (shader != null) layeredShaders.Add(shader);
        }

        if (layeredShaders.Count > 0)
        {
            _cachedShader = layeredShaders[0];
            // The blend modes apply in order: the first layer is composed onto the base with
            // GradientConfigs[0].BlendMode. When a background colour leads the list, each config's
            // blend mode combines it with everything below it. When no colour leads, config 0's
            // layer is the base and layer 1 uses config 1's mode. Skipped layers
            // also shift this pairing.
            var configIndex = BackgroundColor.Alpha > 0 ? 0 : 1;

            // For example, a colour plus two configs gives the layers [colour, g0, g1]; layer 1
            // uses config 0's mode and layer 2 uses config 1's. On the single-gradient path,
            // GradientConfigs is empty, so SrcOver is used. Each step passes the accumulated
            // result as the first shader.
            for (var k = 1; k < layeredShaders.Count; k++)
            {
                var blendMode = SKBlendMode.SrcOver;
                if (GradientConfigs.Count > 0 && configIndex < GradientConfigs.Count)
                {
                    blendMode = GradientConfigs[configIndex].BlendMode;
                    configIndex++;
                }

                var composed = SKShader.CreateCompose(_cachedShader, layeredShaders[k], blendMode);
                _cachedShader = composed;
            }
        }

        if (EnableGradientDistortion && _cachedShader != null)
        {
            // Distortion wraps the whole composition, not each layer separately.
            var distortedShader = CreateDistortedShader(_cachedShader, innerRect);

            _cachedShader = distortedShader;
        }

        // Only the multi-config path is rasterized. If rasterizing fails, the live shader
        // composition is kept.
        if (GradientConfigs.Count > 0 && _cachedShader != null)
        {
            var rasterized = TryRasterizeGradientShader(_cachedShader, innerRect);
            if (rasterized != null)
            {
                _cachedShader = rasterized;
            }
        }

        if (_cachedShader != null)
        {
            _backgroundPaint.Shader = _cachedShader;
            // Opaque white keeps the paint's colour from scaling down the shader's alpha.
            _backgroundPaint.Color = SKColors.White;
        }
        else
        {
            _backgroundPaint.Shader = null;
            _backgroundPaint.Color = BackgroundColor;
        }

        _paintsInvalid = false;
    }

    /// <summary>
    /// Drawing order: shadow outside the clip, rounded clip, background, bitmap, scrolled children
    /// in the padded content rect, scrollbar, then the opacity mask. Every Save is matched by a
    /// Restore before IsDirty is cleared.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        if (_isDisposed || !Visible) return;
        var shadowPadding = GetShadowPadding();
        var width = Bounds.Width - shadowPadding.Left - shadowPadding.Right;
        var height = Bounds.Height - shadowPadding.Top - shadowPadding.Bottom;

        // The cached gradient image must match the current pass, texture-backed for a GPU pass and
        // raster otherwise. A mismatch forces a rebuild.
        if (!_paintsInvalid && _gradientLayerImage != null &&
            _gradientLayerImage.IsTextureBacked != OffscreenSurfaces.IsGpuPassActive)
        {
            _paintsInvalid = true;
        }

        // Shaders and the rounded rect are in inner-rect pixels, so any size change rebuilds them.
        if (_lastRenderSize.Width != width || _lastRenderSize.Height != height)
        {
            _lastRenderSize = new SizeF(width, height);
            _paintsInvalid = true;
        }

        if (_paintsInvalid)
        {
            var innerRectForShader = new SKRect(0, 0, width, height);
            RecreatePaintsAndShaders(innerRectForShader);
        }

        if (_cachedShader == null && _backgroundPaint != null)
        {
            _backgroundPaint.Color = BackgroundColor;
        }

        var shadowLeft = shadowPadding.Left;
        var shadowTop = shadowPadding.Top;

        canvas.Save();
        canvas.Translate(shadowLeft, shadowTop);

        var isOpacityLayerActive = Opacity < 1f;
        if (isOpacityLayerActive)
        {
            canvas.SaveLayer();
        }

        // The shadow is drawn before the clip so it shows outside the rounded shape. The shader is
        // removed and the colour set to opaque white so that the shadow comes from a solid fill.
        // The original filter, shader and colour are restored afterwards.
        if (EnableDropShadow && _shadowOnlyFilter != null && _backgroundPaint != null)
        {
            canvas.Save();
            canvas.Translate(SlideOffset, 0f);

            _backgroundPaint.ImageFilter = _shadowOnlyFilter;
            var originalShader = _backgroundPaint.Shader;
            _backgroundPaint.Shader = null;
            var originalColor = _backgroundPaint.Color;
            _backgroundPaint.Color = SKColors.White;

            canvas.DrawRoundRect(_cachedRoundRect, _backgroundPaint);

            _backgroundPaint.ImageFilter = _shadowFilter;
            _backgroundPaint.Shader = originalShader;
            _backgroundPaint.Color = originalColor;

            canvas.Restore();
        }

        // The background is filled only when the colour is visible or a shader exists.
        var needsBackground = BackgroundColor.Alpha > 0 || _backgroundPaint!.Shader != null;

        canvas.Save();
        // The clip is set before the slide translation, so the panel outline stays fixed while its
        // contents slide in and are revealed within it.
        canvas.ClipRoundRect(_cachedRoundRect!, SKClipOperation.Intersect, true);
        canvas.Translate(SlideOffset, 0f);

        if (needsBackground)
        {
            // The shadow filter is removed so the clipped fill does not draw the shadow again, and
            // it is put back afterwards when shadows are on.
            _backgroundPaint.ImageFilter = null;
            canvas.DrawRoundRect(_cachedRoundRect, _backgroundPaint);

            if (EnableDropShadow)
            {
                _backgroundPaint.ImageFilter = _shadowFilter;
            }
        }

        if (_backgroundBitmap != null)
        {
            var dest = new SKRect(0, 0, width, height);
            canvas.DrawBitmap(_backgroundBitmap, dest, null);
        }

        // Subtracting SlideOffset cancels the slide translation, so the content clip stays in
        // place while the children move.
        var contentRect = new SKRect(
            Padding.Left - SlideOffset,
            Padding.Top,
            width - Padding.Right - SlideOffset,
            height - Padding.Bottom);

        canvas.Save();
        canvas.ClipRect(contentRect, SKClipOperation.Intersect, false);

        canvas.Save();
        // Children are drawn at their Bounds positions, shifted up by the scroll offset.
        canvas.Translate(0f, -VerticalScrollOffset);

        foreach (var child in Children)
        {
            if (!child.Visible) continue;
            canvas.Save();
            canvas.Translate(child.Bounds.X, child.Bounds.Y);
            child.Draw(canvas);
            canvas.Restore();
        }

        canvas.Restore();
        canvas.Restore();

        // Drawn after the content clip is restored but still inside the rounded clip and slide, so
        // the scrollbar does not scroll with the children.
        PaintScrollbar(canvas);
        canvas.Restore();

        if (isOpacityLayerActive)
        {
            // The mask is extended by the shadow's reach, because a DstIn fill leaves the pixels
            // outside it untouched. A dx of 2 with a sigma of 2 adds 8 pixels on each side.
            var shadowBlurMargin = EnableDropShadow
                ? Math.Max(Math.Max(Math.Abs(ShadowDx) + ShadowSigmaX * 3f, Math.Abs(ShadowDy) + ShadowSigmaY * 3f), 0f)
                : 0f;
            var fillRect = new SKRect(
                -shadowBlurMargin,
                -shadowBlurMargin,
                width + shadowBlurMargin,
                height + shadowBlurMargin);

            // For example, an Opacity of 0.5 gives an alpha of 127.
            _opacityLayerPaint!.Color = SKColors.Black.WithAlpha((byte)(Opacity * 255f));

            canvas.DrawRect(fillRect, _opacityLayerPaint);

            canvas.Restore();
        }

        canvas.Restore();
        // Marks this panel clean once it has been painted.
        IsDirty = false;
    }

    #endregion

    #region Gradient Helpers

    private GradientConfig InterpolateGradientConfigs(GradientConfig a, GradientConfig b, float t)
    {
        // Configs whose types or colour or position counts differ cannot be blended, so the method
        // switches from a to b at t = 0.5. Type, positions, tile mode and blend mode always come
        // from a.
        if (a.Type != b.Type || a.Colors.Count != b.Colors.Count || a.Positions.Count != b.Positions.Count)
        {
            return t < 0.5f ? a : b;
        }

        var interpolated = new GradientConfig
        {
            Type = a.Type,
            Positions = a.Positions.ToList(),
            Start = LerpPoint(a.Start, b.Start, t),
            End = LerpPoint(a.End, b.End, t),
            Center = LerpPoint(a.Center, b.Center, t),
            Radius = Lerp(a.Radius, b.Radius, t),
            TileMode = a.TileMode,
            BlendMode = a.BlendMode,
            Colors = []
        };

        for (var i = 0; i < a.Colors.Count; i++)
        {
            interpolated.Colors.Add(LerpColor(a.Colors[i], b.Colors[i], t));
        }

        return interpolated;
    }

    /// <summary>
    /// Maps the config's normalized points onto the rect. Empty positions become null, so stops are
    /// spaced evenly. Types other than the three handled here give null, and the caller skips them.
    /// </summary>
    private SKShader? CreateGradientShader(GradientConfig config, SKRect rect)
    {
        var colors = config.Colors.ToArray();
        var positions = config.Positions.Count > 0 ? config.Positions.ToArray() : null;

        if (config.Type == GradientType.Linear)
        {
            var start = new SKPoint(
                rect.Left + config.Start.X * rect.Width,
                rect.Top + config.Start.Y * rect.Height);
            var end = new SKPoint(
                rect.Left + config.End.X * rect.Width,
                rect.Top + config.End.Y * rect.Height);
            return SKShader.CreateLinearGradient(start, end, colors, positions, config.TileMode);
        }

        if (config.Type == GradientType.Radial)
        {
            var center = new SKPoint(
                rect.Left + config.Center.X * rect.Width,
                rect.Top + config.Center.Y * rect.Height);
            // The radius is half the diagonal times Radius. For a 200×150 rect, sqrt(100² + 75²) =
            // 125 at Radius 1.
            var radius = (float)Math.Sqrt(Math.Pow(rect.Width / 2, 2) + Math.Pow(rect.Height / 2, 2)) *
                         config.Radius;
            return SKShader.CreateRadialGradient(center, radius, colors, positions, config.TileMode);
        }

        if (config.Type == GradientType.Distorted)
        {
            // Distorted always uses a top-to-bottom linear gradient, ignoring Start and End, and
            // then applies the noise shader.
            var linearStart = new SKPoint(rect.Left, rect.Top);
            var linearEnd = new SKPoint(rect.Left, rect.Bottom);
            var linearGradient =
                SKShader.CreateLinearGradient(linearStart, linearEnd, colors, positions, config.TileMode);
            return CreateDistortedShader(linearGradient, rect);
        }

        return null;
    }

    private SKShader? TryRasterizeGradientShader(SKShader sourceShader, SKRect rect)
    {
        // Rounds the scaled size up to at least 1 pixel. A 401×300 rect becomes 201×150, drawn
        // with a scale of 201/401 horizontally.
        var width = Math.Max(1, (int)MathF.Ceiling(rect.Width * GradientLayerScale));
        var height = Math.Max(1, (int)MathF.Ceiling(rect.Height * GradientLayerScale));

        using var surface = OffscreenSurfaces.Create(new SKImageInfo(
            width,
            height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));
        // Returns null when no offscreen surface or snapshot can be made, and the caller then
        // keeps the live shader.
        if (surface is null) return null;

        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        canvas.Scale(width / Math.Max(1f, rect.Width), height / Math.Max(1f, rect.Height));
        canvas.Translate(-rect.Left, -rect.Top);

        using (var paint = new SKPaint { Shader = sourceShader })
        {
            canvas.DrawRect(rect, paint);
        }

        var snapshot = surface.Snapshot();
        if (snapshot is null) return null;

        // The previous image is disposed only after a new snapshot exists.
        _gradientLayerImage?.Dispose();
        _gradientLayerImage = snapshot;

        // The local matrix scales the small image back up to the rect and moves it to the rect's
        // origin, with clamped edges and linear filtering.
        var localMatrix = SKMatrix.CreateScaleTranslation(
            rect.Width / width,
            rect.Height / height,
            rect.Left,
            rect.Top);

        return snapshot.ToShader(
            SKShaderTileMode.Clamp,
            SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear),
            localMatrix);
    }

    private SKShader CreateDistortedShader(SKShader baseShader, SKRect rect)
    {
        var effect = GetDistortionEffect();
        // If the effect failed to compile, the base shader is returned unchanged, so distortion
        // silently turns off.
        if (effect is null) return baseShader;

        var uniforms = new SKRuntimeEffectUniforms(effect);
        uniforms.Add("distortionAmount", DistortionAmount);
        uniforms.Add("distortionScale", DistortionScale);
        uniforms.Add("resolutionX", rect.Width);
        uniforms.Add("resolutionY", rect.Height);

        var children = new SKRuntimeEffectChildren(effect);
        children.Add("baseShader", baseShader);

        return effect.ToShader(uniforms, children);
    }

    private static SKRuntimeEffect? GetDistortionEffect()
    {
        if (_distortionEffectInitialized) return _distortionEffect;

        lock (DistortionEffectLock)
        {
            if (_distortionEffectInitialized) return _distortionEffect;

            // Any non-blank error text discards the effect, even when one was returned.
            var effect = SKRuntimeEffect.CreateShader(DistortionSkSl, out string? errors);

            if (!string.IsNullOrWhiteSpace(errors))
            {
                effect?.Dispose();
                effect = null;
            }

            _distortionEffect = effect;
            _distortionEffectInitialized = true;
            return _distortionEffect;
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// In degraded animation mode the fade jumps straight to full opacity. Otherwise opacity starts
    /// at 0 and any running fade-out is cancelled.
    /// </summary>
    public void StartFadeIn()
    {
        if (AnimationManager.IsDegraded)
        {
            Opacity = 1f;
            _fadeInProgress = 1f;
            _isFadingIn = false;
            _isFadingOut = false;
            MarkDirty();
            return;
        }

        Opacity = 0f;
        _fadeInProgress = 0f;
        _isFadingIn = true;
        _isFadingOut = false;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    public void StartFadeOut(Action? onComplete = null)
    {
        // In degraded mode the panel hides at once and onComplete runs synchronously.
        if (AnimationManager.IsDegraded)
        {
            Opacity = 0f;
            _fadeOutProgress = 1f;
            _isFadingOut = false;
            _isFadingIn = false;
            MarkDirty();
            onComplete?.Invoke();
            return;
        }

        _fadeOutStartOpacity = Opacity;
        _fadeOutProgress = 0f;
        _isFadingOut = true;
        _isFadingIn = false;
        _onFadeOutComplete = onComplete;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    /// <summary>
    /// The slide starts one inner width to the right, outside the rounded clip, and the panel is
    /// fully opaque during it.
    /// </summary>
    public void StartSlideInFromRight()
    {
        if (AnimationManager.IsDegraded)
        {
            SlideOffset = 0f;
            _slideInProgress = 1f;
            _isSlidingIn = false;
            Opacity = 1f;
            MarkDirty();
            return;
        }

        var shadowPadding = GetShadowPadding();
        var panelWidth = Bounds.Width - shadowPadding.Left - shadowPadding.Right;

        SlideOffset = panelWidth;
        _slideInProgress = 0f;
        _isSlidingIn = true;
        Opacity = 1f;

        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    public virtual void StartShowAnimation()
    {
        if (AnimationManager.IsDegraded)
        {
            Opacity = 1f;
            SlideOffset = 0f;
            _isFadingIn = false;
            _isFadingOut = false;
            _isSlidingIn = false;
            MarkDirty();
            return;
        }

        // Tooltips fade in. Flyouts slide from the right using the Expansion key and a fixed 0.3 s
        // duration. Drop-downs delegate to DropDownPanel. Other popup types do nothing here.
        switch (PopupType)
        {
            case PopupType.Tooltip:
                StartFadeIn();
                break;
            case PopupType.Flyout:
                AnimationKey = AnimationKey.Expansion;
                OverrideDuration = 0.3f;
                StartSlideInFromRight();
                break;
            case PopupType.DropDown:
                if (this is DropDownPanel dropDown)
                {
                    dropDown.StartExpand();
                }

                break;
        }
    }

    public virtual void StartHideAnimation(Action onComplete)
    {
        if (AnimationManager.IsDegraded)
        {
            Opacity = 0f;
            SlideOffset = 0f;
            _isFadingIn = false;
            _isFadingOut = false;
            _isSlidingIn = false;
            MarkDirty();
            onComplete?.Invoke();
            return;
        }

        // Drop-downs collapse through DropDownPanel, and every other type fades out, passing
        // onComplete through.
        if (PopupType == PopupType.DropDown)
        {
            if (this is DropDownPanel dropDown)
            {
                dropDown.StartCollapse(onComplete);
            }
        }
        else
        {
            StartFadeOut(onComplete);
        }
    }

    /// <summary>
    /// Copies the old configs, so the caller may reuse its list. Call this after SetGradientConfigs
    /// has installed the new configs, because SetGradientConfigs clears the previous list and ends
    /// any transition.
    /// </summary>
    public void StartGradientTransition(List<GradientConfig> previousConfigs)
    {
        _previousGradientConfigs.Clear();
        _previousGradientConfigs.AddRange(previousConfigs);
        _gradientTransitionFraction = 0.0f;
        _gradientAnimationStartTime = DateTime.Now;
        _paintsInvalid = true;
        MarkDirty();

        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    public void SetGradientConfigs(IEnumerable<GradientConfig> gradientConfigs)
    {
        GradientConfigs.Clear();
        GradientConfigs.AddRange(gradientConfigs);
        _previousGradientConfigs.Clear();
        _gradientTransitionFraction = 1.0f;
        _paintsInvalid = true;
        MarkDirty();
    }

    #endregion

    #region Color Changed Events

    /// <summary>
    /// Theme colour updates. The shadow colour is replaced only if it was never set explicitly and
    /// needs a paint rebuild. Scrollbar colours are read at paint time, so a redraw is enough.
    /// </summary>
    private void OnColorChanged(ColorKey changedKey)
    {
        var changed = false;
        switch (changedKey)
        {
            case ColorKey.PanelShadow:
                if (!_shadowColorOverridden)
                {
                    _shadowColor = StyleManager.GetColor(changedKey);
                    _paintsInvalid = true;
                    MarkDirty();
                    changed = true;
                }

                break;
            case ColorKey.PanelScrollbarTrack:
            {
                ScrollbarTrackColor = StyleManager.GetColor(changedKey);
                changed = true;
                break;
            }
            case ColorKey.PanelScrollbarThumb:
            {
                ScrollbarThumbColor = StyleManager.GetColor(changedKey);
                changed = true;
                break;
            }
        }

        if (changed)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Safe to call twice. It removes the style handlers, leaves the animation loop, disposes and
    /// removes the children, and then releases every cached drawing object.
    /// </summary>
    public override void Dispose()
    {
        if (_isDisposed) return;

        _isDisposed = true;

        StyleManager.ColorChanged -= OnColorChanged;
        StyleManager.AnimationChanged -= OnAnimationChanged;

        AnimationManager.Unregister(this);

        foreach (var child in Children)
        {
            child.Dispose();
        }

        Children.Clear();

        _backgroundPaint?.Dispose();
        _backgroundPaint = null;

        _cachedShader?.Dispose();
        _cachedShader = null;

        _gradientLayerImage?.Dispose();
        _gradientLayerImage = null;

        _shadowFilter?.Dispose();
        _shadowFilter = null;

        _shadowOnlyFilter?.Dispose();
        _shadowOnlyFilter = null;

        _scrollbarPaint?.Dispose();
        _scrollbarPaint = null;

        _opacityLayerPaint?.Dispose();
        _opacityLayerPaint = null;

        _previousGradientConfigs.Clear();
        _onFadeOutComplete = null;

        base.Dispose();
    }

    /// <summary>
    /// One background layer. Points are fractions of the inner rect, and BlendMode is used when
    /// this layer is composed with the layers below it.
    /// </summary>
    public class GradientConfig
    {
        public GradientType Type { get; set; } = GradientType.Linear;
        public List<SKColor> Colors { get; set; } = [];
        public List<float> Positions { get; set; } = [];
        public SKPoint Start { get; set; } = new(0f, 0f);
        public SKPoint End { get; set; } = new(0f, 1f);
        public SKPoint Center { get; set; } = new(0.5f, 0.5f);
        public float Radius { get; set; } = 1f;
        public SKShaderTileMode TileMode { get; set; } = SKShaderTileMode.Clamp;
        public SKBlendMode BlendMode { get; set; } = SKBlendMode.SrcOver;
    }

    #endregion

    /// <summary>
    /// None means the single-gradient properties produce no layer.
    /// </summary>
    public enum GradientType
    {
        None,
        Linear,
        Radial,
        Distorted
    }
}
