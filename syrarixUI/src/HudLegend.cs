/*
 * Shows a gradient legend that slides in and out horizontally. Build creates a gradient control
 * inside a HudLegendPanel inside a transparent wrapper, and keeps the panel in a static field.
 * SetGradient, SlideIn, SlideOut and IsVisible forward to that panel, so they do nothing or report
 * false until Build has run, and a later Build replaces the panel they act on. The panel keeps a
 * horizontal offset: StartSlideIn and StartSlideOut choose a start offset and a direction and
 * register the panel with AnimationManager. UpdateAnimation then eases the offset over 0.25
 * seconds, and Draw translates the canvas by it.
 */
using System;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;

namespace syrarix.UI;

/// <summary>
/// HUD legend panel with gradient visualization and smooth slide-in/slide-out animation.
/// </summary>
public static class HudLegend
{
    /// <summary>
    /// Slide distance used when the panel has no usable width of its own.
    /// </summary>
    public const float PanelWidth = 320;
    public const float GradientWidth = 300;

    /// <summary>
    /// Holds only the most recently built panel.
    /// </summary>
    private static HudLegendPanel _hudPanel;

    public static float GetWidgetWidth(int padding)
    {
        // For example, a padding of 10 gives 300 + 20 = 320.
        return GradientWidth + 2 * padding;
    }

    public static float GetWidgetHeight(int padding)
    {
        return Settings.SliderHeight + 2 * padding;
    }

    public static Panel Build(int padding)
    {
        var gradient = new GradientControl
        {
            Mode = GradientControlMode.Thin,
            FixedHeight = Settings.SliderHeight,
            FixedWidth = GradientWidth,
            CornerRadius = 4,
            ShowValueLabels = true
        };

        // Create the animated HUD panel
        _hudPanel = new HudLegendPanel
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.Background),
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Padding(padding),
            CornerRadius = 4
        };

        // The gradient must be the first child, because HudLegendPanel.SetGradient finds it
        // through Children[0].
        _hudPanel.AddChild(gradient);

        // Wrapper panel to handle positioning
        var wrapper = new StackPanel
        {
            BackgroundColor = SKColors.Transparent
        };
        wrapper.AddChild(_hudPanel);

        return wrapper;
    }

    public static void SetGradient(GradientBinding gradient)
    {
        _hudPanel?.SetGradient(gradient);
    }

    /// <summary>
    /// Performs slide-in animation for the HUD legend.
    /// </summary>
    public static void SlideIn(Action onComplete = null)
    {
        _hudPanel?.StartSlideIn(onComplete);
    }

    /// <summary>
    /// Performs slide-out animation for the HUD legend.
    /// </summary>
    public static void SlideOut(Action onComplete = null)
    {
        _hudPanel?.StartSlideOut(onComplete);
    }

    /// <summary>
    /// Indicates whether the HUD legend is currently shown.
    /// </summary>
    public static bool IsVisible => _hudPanel?.IsShown ?? false;
}

/// <summary>
/// Custom panel with animated slide-in/slide-out functionality for HUD legend.
/// </summary>
internal class HudLegendPanel : StackPanel
{
    /// <summary>
    /// Horizontal translation in pixels: 0 is fully in place, and the slide width is fully pushed
    /// off to the right.
    /// </summary>
    private float _slideOffset = 0;
    /// <summary>
    /// The offset at which the current slide began, used as the start point of the interpolation.
    /// </summary>
    private float _slideStartOffset = 0;
    private bool _isSlidingIn = false;
    private bool _isSlidingOut = false;
    /// <summary>
    /// Progress measured in units of the slide duration; it can go past 1 on the last frame.
    /// </summary>
    private float _slideProgress = 0;
    private GradientControl _gradientControl;
    /// <summary>
    /// At most one callback is pending, and starting a new slide replaces it.
    /// </summary>
    private Action _slideCompleted;
    
    /// <summary>
    /// Indicates whether the legend is currently shown.
    /// </summary>
    public bool IsShown { get; private set; } = false;

    public void SetGradient(GradientBinding gradient)
    {
        if (_gradientControl == null)
        {
            // The first child is cached only if it is a GradientControl; otherwise the lookup is
            // retried on the next call.
            _gradientControl = Children.Count > 0 ? Children[0] as GradientControl : null;
        }
        
        if (_gradientControl != null)
        {
            _gradientControl.Binding = gradient;
        }
    }

    /// <summary>
    /// Starts the slide-in animation.
    /// </summary>
    public void StartSlideIn(Action onComplete = null)
    {
        // When the panel is already shown and settled (offset under 1 pixel), the callback runs at
        // once and nothing animates.
        if (IsShown && !_isSlidingIn && !_isSlidingOut && _slideOffset < 1f)
        {
            onComplete?.Invoke();
            return;
        }
        
        // A slide-in already in progress keeps going. A new callback replaces the pending one, and
        // the replaced callback is never invoked.
        if (_isSlidingIn)
        {
            if (onComplete != null)
            {
                _slideCompleted = onComplete;
            }
            return;
        }

        float slideWidth = GetSlideWidth();

        // Reversing a slide-out drops its callback without invoking it.
        _isSlidingOut = false;
        _slideCompleted = onComplete;
        // Starting from the current offset lets a reversal continue smoothly. An offset under 1
        // means the panel is at rest, so it starts fully off-screen: with a width of 320 it eases
        // from 320 to 0.
        _slideStartOffset = Math.Clamp(_slideOffset, 0, slideWidth);
        if (_slideStartOffset < 1f)
        {
            _slideStartOffset = slideWidth;
        }
        _slideOffset = _slideStartOffset;
        _slideProgress = 0;
        _isSlidingIn = true;
        // IsShown is set at the start so that Draw renders the panel while it slides in.
        IsShown = true;
        MarkDirty();

        // Registering the panel gets UpdateAnimation called each frame; the two events ask the
        // host to keep animating and to redraw.
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        NeedsRedraw?.Invoke();
    }

    /// <summary>
    /// Starts the slide-out animation.
    /// </summary>
    public void StartSlideOut(Action onComplete = null)
    {
        // When the panel is hidden and idle, the callback runs at once.
        if (!IsShown && !_isSlidingIn && !_isSlidingOut)
        {
            onComplete?.Invoke();
            return;
        }
        
        if (_isSlidingOut)
        {
            if (onComplete != null)
            {
                _slideCompleted = onComplete;
            }
            return;
        }
        
        // Reversing a slide-in starts from its current offset. IsShown stays true until the
        // slide-out finishes.
        _isSlidingIn = false;
        _slideCompleted = onComplete;
        _slideStartOffset = Math.Clamp(_slideOffset, 0, GetSlideWidth());
        _slideProgress = 0;
        _isSlidingOut = true;
        MarkDirty();
        
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
        NeedsRedraw?.Invoke();
    }

    public override bool UpdateAnimation(float deltaTime)
    {
        var baseHasActiveAnimation = base.UpdateAnimation(deltaTime);

        bool hasActiveAnimation = _isSlidingIn || _isSlidingOut;

        if (hasActiveAnimation)
        {
            const float duration = 0.25f;
            // Each frame adds deltaTime / 0.25; at deltaTime 1/60 that is about 0.067, so a slide
            // takes about 15 frames.
            _slideProgress += deltaTime / duration;
            // Progress is clamped before easing because it can overshoot 1.
            float easedProgress = Helpers.ApplyEasing(Math.Clamp(_slideProgress, 0f, 1f), EasingType.EaseOutCubic);
            float slideWidth = GetSlideWidth();

            if (_isSlidingIn)
            {
                // For example, starting at 320 with an eased progress of 0.5 gives an offset of
                // 160.
                _slideOffset = Helpers.Lerp(_slideStartOffset, 0f, easedProgress);
                if (_slideProgress >= 1f)
                {
                    _slideOffset = 0f;
                    _isSlidingIn = false;
                    // The callback is cleared before it is invoked, so a callback that starts a
                    // new slide keeps its own callback.
                    var callback = _slideCompleted;
                    _slideCompleted = null;
                    callback?.Invoke();
                }
            }
            else if (_isSlidingOut)
            {
                // The slide width is read again each frame, so a width change during the slide
                // moves the end point.
                _slideOffset = Helpers.Lerp(_slideStartOffset, slideWidth, easedProgress);
                if (_slideProgress >= 1f)
                {
                    _isSlidingOut = false;
                    // The offset stays at the full slide width, and the next slide-in starts from
                    // there.
                    IsShown = false;
                    var callback = _slideCompleted;
                    _slideCompleted = null;
                    callback?.Invoke();
                }
            }

            MarkDirty();
        }

        // Reports activity while the base animation or the slide is still running.
        return baseHasActiveAnimation || hasActiveAnimation;
    }

    private float GetSlideWidth()
    {
        // A width under 10, for example 0 before layout, falls back to PanelWidth.
        float width = FixedWidth ?? DesiredSize.Width;
        return width >= 10f ? width : HudLegend.PanelWidth;
    }

    public override void Draw(SkiaSharp.SKCanvas canvas)
    {
        // A hidden panel that is not sliding draws nothing.
        if (!IsShown && !_isSlidingIn && !_isSlidingOut)
        {
            return;
        }

        // Apply slide offset by translating the canvas
        if (_slideOffset > 0.1f)
        {
            // The canvas is saved and translated only for offsets above 0.1, and Restore uses the
            // same test, so Save and Restore stay paired as long as the offset does not change
            // during base.Draw.
            canvas.Save();
            canvas.Translate(_slideOffset, 0);
        }

        // Draw normally
        base.Draw(canvas);

        // Restore canvas state
        if (_slideOffset > 0.1f)
        {
            canvas.Restore();
        }
    }
}
