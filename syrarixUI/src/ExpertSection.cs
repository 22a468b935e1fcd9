/*
 * A vertical panel that shows or hides its content as a boolean binding changes, with an animated
 * entrance and exit. The constructor builds the content, shows it at once if the binding is
 * already active, then listens for changes to Active. Each change records the current visual and
 * height fractions as start points and resets linear time to 0, so an interrupted animation
 * reverses from where it stood. UpdateAnimation advances that time each frame and eases both
 * fractions toward 1 or 0. Measure scales the reported height by the height fraction, Arrange
 * still lays children out at full height, and Draw clips, slides, fades and blurs by the visual
 * fraction.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;

namespace syrarix.UI
{
    public class ExpertSection : syrarix.UI.Core.StackPanel
    {
        /// <summary>
        /// The handler attached to this in the constructor is detached in Dispose.
        /// </summary>
        private readonly syrarix.Data.BooleanBinding _expertMode;
        
        /// <summary>
        /// Drives slide, fade and blur in Draw, from 0 (hidden) to 1 (fully shown).
        /// </summary>
        private float _visualFraction = 0f;
        /// <summary>
        /// Multiplier on the measured height, so the parent reserves only this share of the content
        /// height.
        /// </summary>
        private float _heightFraction = 0f;
        /// <summary>
        /// Unscaled content height from the last Measure, kept so Arrange can lay children out at
        /// full size.
        /// </summary>
        private float _fullContentHeight = 0f;
        
        /// <summary>
        /// Fractions captured when an animation starts; the animation interpolates from these
        /// rather than from 0 or 1.
        /// </summary>
        private float _visualFrom;
        private float _heightFrom;
        
        /// <summary>
        /// At most one of these is true at a time; both false means the section is at rest.
        /// </summary>
        private bool _isEntering = false;
        private bool _isExiting = false;
        private float _animationLinearT = 0f;
        
        /// <summary>
        /// At fraction 0 the content is drawn 20 units above its rest position, with alpha 0 and a
        /// blur sigma of 5.
        /// </summary>
        private const float SlideAmount = 20f;
        private const float FadeInExponent = 3.0f;
        private const float FadeOutExponent = 1.5f;
        private const float MaxBlur = 5f;

        public ExpertSection(syrarix.Data.BooleanBinding expertMode, Action<ExpertSection> buildContent)
        {
            _expertMode = expertMode;
            Orientation = syrarix.UI.Core.Orientation.Vertical;
            Spacing = Settings.ContentSpacing;
            // Starts hidden, so Measure reports an empty size until it is shown.
            Visible = false; 

            buildContent(this);

            // When expert mode is already on, skip the animation and start fully shown.
            if (_expertMode.Active)
            {
                ShowImmediate();
            }
            
            _expertMode.PropertyChanged += OnExpertModeChanged;
            this.AnimationKey = syrarix.UI.Core.AnimationKey.SpatialVisibility;
        }

        private void OnExpertModeChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only changes to Active matter; all other property notifications are ignored.
            if (e.PropertyName != nameof(BooleanBinding.Active))
                return;

            if (_expertMode.Active)
                StartEntranceAnimation();
            else
                StartExitAnimation();
        }

        /// <summary>
        /// Jumps straight to the end state of an entrance, with no animation running.
        /// </summary>
        private void ShowImmediate()
        {
            Visible = true;
            _visualFraction = 1f;
            _heightFraction = 1f;
            _animationLinearT = 1f;
            _isEntering = false;
            _isExiting = false;
            Parent?.NeedsLayout?.Invoke();
            Parent?.MarkDirty();
        }

        private void StartEntranceAnimation()
        {
            // Avoid redundant animations
            // Note: If we were exiting, we want to interrupt it and re-enter smoothly.
            if (Visible && _heightFraction == 1f && !_isExiting)
                return;

            // Must be visible while animating, or Measure, Arrange and Draw would return early.
            Visible = true;
            _isEntering = true;
            _isExiting = false;
            
            _visualFrom = _visualFraction;
            _heightFrom = _heightFraction;
            
            // Reset animation time to start growing from current state
            _animationLinearT = 0f; 
            
            // Registering and raising NeedsAnimation get UpdateAnimation called on later frames;
            // the parent is asked to re-layout because the measured height will change.
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
            Parent?.NeedsLayout?.Invoke();
            Parent?.MarkDirty();
        }

        private void StartExitAnimation()
        {
            // Allow re-triggering exit even if already exiting (interrupts/resets)
            if (!Visible && !_isEntering) 
                return;

            // Stays visible through the exit; UpdateAnimation hides it only when the exit
            // finishes.
            Visible = true;
            _isEntering = false; // Stop any ongoing entrance
            _isExiting = true;
            
            _visualFrom = _visualFraction;
            _heightFrom = _heightFraction;
            
            // Reset animation time to start shrinking from current state
            _animationLinearT = 0f; 
            
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke(); 
            Parent?.MarkDirty();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            bool any = base.UpdateAnimation(deltaTime);

            if (_isEntering || _isExiting)
            {
                // The duration is floored at 1 ms so the division below never divides by zero;
                // with a duration of 0.3 and a 16 ms frame, linear time advances by about 0.053.
                float duration = Math.Max(0.001f, GetEffectiveDuration()); 
                _animationLinearT = Math.Clamp(_animationLinearT + deltaTime / duration, 0f, 1f);

                float kVis = syrarix.UI.Core.Common.Helpers.ApplyEasing(_animationLinearT, syrarix.UI.Core.EasingType.Snappy);
                // The entrance eases both fractions with the Snappy curve; kH is applied only on
                // exit, where height follows EaseInOutCubic.
                float kH = syrarix.UI.Core.Common.Helpers.ApplyEasing(_animationLinearT, syrarix.UI.Core.EasingType.EaseInOutCubic);

                if (_isEntering)
                {
                    _visualFraction = syrarix.UI.Core.Common.Helpers.Lerp(_visualFrom, 1f, kVis);
                    _heightFraction = syrarix.UI.Core.Common.Helpers.Lerp(_heightFrom, 1f, kVis);

                    // Snaps to exact end values so later equality checks against 1 succeed.
                    if (_animationLinearT >= 1f)
                    {
                        _visualFraction = 1f;
                        _heightFraction = 1f;
                        _isEntering = false;
                    }
                }
                else // _isExiting
                {
                    _visualFraction = syrarix.UI.Core.Common.Helpers.Lerp(_visualFrom, 0f, kVis);
                    _heightFraction = syrarix.UI.Core.Common.Helpers.Lerp(_heightFrom, 0f, kH);

                    if (_animationLinearT >= 1f)
                    {
                        // Clearing DesiredSize as well as hiding keeps the parent from reserving
                        // any space once the exit ends.
                        Visible = false;
                        _isExiting = false;
                        _visualFraction = 0f;
                        _heightFraction = 0f;
                        DesiredSize = SizeF.Empty; // CRITICAL: Collapse desired size so parent stops layout
                    }
                }

                // Returns false on the frame the animation finishes; layout and redraw are
                // requested on every animating frame because the height fraction changes.
                any = _isEntering || _isExiting;
                Parent?.NeedsLayout?.Invoke();
                Parent?.MarkDirty();
            }
            
            return any;
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible && !_isEntering && !_isExiting)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            base.Measure(availableSize);
            // The height fraction then scales the full height: content 200 tall with a fraction of
            // 0.25 reports 50.
            _fullContentHeight = DesiredSize.Height;
            // Constrain height during layout to prevent overlap
            DesiredSize = new SizeF(DesiredSize.Width, DesiredSize.Height * _heightFraction);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible && !_isEntering && !_isExiting)
                return;

            // "Accordion" effect: ensure child has enough space to render full height even if parent clips it
            // This prevents child layout collapsing or scaling weirdly during the open/close animation.
            float childH = Math.Max(finalRect.Height, _fullContentHeight);
            // Children get a rectangle at least as tall as their full content, so they keep their
            // normal layout while the slot shrinks.
            base.Arrange(new RectangleF(finalRect.X, finalRect.Y, finalRect.Width, childH));
            // Bounds is reset to the parent's slot, so Draw clips to the animated height; with a
            // slot of 50 and content of 200, children lay out in 200 and only the top 50 is drawn.
            Bounds = finalRect;
        }

        public override void Draw(SkiaSharp.SKCanvas canvas)
        {
            if (!Visible && !_isEntering && !_isExiting)
                return;

            // Two saves are made, one for clip and translate and one for the layer, and the two
            // Restore calls below undo them in reverse.
            canvas.Save();

            // Clip drawing to the animated visual height or parent bounds
            canvas.ClipRect(new SkiaSharp.SKRect(0, 0, Bounds.Width, Bounds.Height), SkiaSharp.SKClipOperation.Intersect);

            // With v = 0.5 while entering: slide 10, alpha 0.5³ = 0.125 (byte 31), blur sigma 2.5;
            // while exiting the alpha is 0.5^1.5 ≈ 0.35.
            float v = Math.Clamp(_visualFraction, 0f, 1f);
            float slide = SlideAmount * (1f - v); 
            
            canvas.Translate(0, -slide); 

            float alpha = _isEntering ? (float)Math.Pow(v, FadeInExponent) : (float)Math.Pow(v, FadeOutExponent);
            float blurSigma = MaxBlur * (1f - v);
            
            // Blur is skipped once sigma drops to 0.05 or less, i.e. when v is 0.99 or more.
            using var filter = blurSigma > 0.05f ? SkiaSharp.SKImageFilter.CreateBlur(blurSigma, blurSigma) : null;
            // Only the alpha of the white colour matters here; the saved layer is composited with
            // that alpha and the blur filter.
            using var layerPaint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.White.WithAlpha((byte)(255 * Math.Clamp(alpha, 0f, 1f))),
                ImageFilter = filter
            };

            canvas.SaveLayer(layerPaint);
            base.Draw(canvas);
            canvas.Restore();
            canvas.Restore();
        }

        public override void Dispose()
        {
            // Detaching the handler keeps the binding from calling back into a disposed section.
            _expertMode.PropertyChanged -= OnExpertModeChanged;
            base.Dispose();
        }
    }

}
