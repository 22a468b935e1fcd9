/*
 * Shows a bound string and animates each change as a cross-fade, with the old text sliding left
 * while fading and blurring out, and the new text sliding in from the right while sharpening and
 * fading in. Changes arrive through the binding's PropertyChanged event and go to SetText. SetText
 * keeps the outgoing string, resets the transition to zero, records the start time and registers
 * with AnimationManager. UpdateAnimation then computes an eased fraction from wall-clock time, and
 * Draw renders both strings from it. The font and paint are rebuilt from StyleManager presets
 * whenever the font preset or text colour changes.
 */
using System;
using System.Drawing;
using syrarix.Data;
using SkiaSharp;
using static syrarix.UI.Core.Common.Helpers;
using static syrarix.UI.Core.StyleManager;

namespace syrarix.UI.Core
{
    public class TransitionLabel : Control
    {
        /// <summary>
        /// Held so the handler can read the new Text and so Dispose can detach from
        /// PropertyChanged.
        /// </summary>
        private readonly StringBinding _binding;
        private string _currentText = "";
        /// <summary>
        /// The outgoing string during a transition; it is set to null once the fraction reaches 1,
        /// so Draw stops rendering it.
        /// </summary>
        private string? _oldText = "";
        /// <summary>
        /// Eased progress from 0 (change just happened) to 1 (at rest); a value below 1 is what
        /// marks a transition as running in UpdateAnimation and Draw.
        /// </summary>
        private float _transitionFraction = 1f;
        /// <summary>
        /// Wall-clock start of the current transition; progress is measured from this, not from the
        /// deltaTime passed to UpdateAnimation.
        /// </summary>
        private DateTime _animationStartTime = DateTime.MinValue;
        private LabelFont _fontPreset = LabelFont.Header2;
        private SKColor _textColor = SKColors.Black;
        public LabelFont Font {
            get => _fontPreset;
            set 
            { 
                _fontPreset = value; 
                UpdateResources(); 
                MarkDirty();
            }
        }

        public SKColor TextColor
        {
            get => _textColor;
            set 
            { 
                _textColor = value; 
                UpdateResources();
                MarkDirty();
            }
        }

        private SKPaint? _textPaint;
        private SKFont? _font;
        /// <summary>
        /// The fraction is raised to these exponents, so the outgoing text reacts early and the
        /// incoming text stays nearly invisible until late in the transition.
        /// </summary>
        float fadeOutExponent = 0.5f; // Starts moving/fading first
        float fadeInExponent = 3.0f;  // Stays hidden/still longer, then rushes
        float maxBlur = 5.0f;         // Max blur in pixels
        public TransitionLabel(StringBinding binding)
        {
            _binding = binding;
            _currentText = binding.Text ?? "";
            
            // These subscriptions, two of them to static StyleManager events, are removed in
            // Dispose so the static events no longer reference this control.
            _binding.PropertyChanged += OnBindingPropertyChanged;
            StyleManager.AnimationChanged += OnAnimationChanged;
            StyleManager.FontPresetChanged += OnFontPresetChanged;
            this.AnimationKey = AnimationKey.Expansion;
            UpdateResources();
        }

        private void OnBindingPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_binding.Text))
            {
                SetText(_binding.Text);
            }
        }

        /// <summary>
        /// Setting the same string again returns early and starts no animation; a null string is
        /// stored as empty.
        /// </summary>
        private void SetText(string? newText)
        {
            if (_currentText == newText) return;
            _oldText = _currentText;
            _currentText = newText ?? "";
            _transitionFraction = 0f;
            _animationStartTime = DateTime.Now;
            AnimationManager.Register(this);
            IsDirty = false;
            MarkDirty();
            NeedsAnimation?.Invoke();
            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// Disposes the previous SKFont and SKPaint before replacing them, so repeated preset or
        /// colour changes do not leave native objects behind.
        /// </summary>
        private void UpdateResources()
        {
            _textPaint?.Dispose();
            _font?.Dispose();

            var p = StyleManager.GetPreset(_fontPreset);
            var tf = StyleManager.GetTypeface(p.Style);
            
            _font = new SKFont(tf, p.Size) 
            { 
                Subpixel = true,
                Edging = SKFontEdging.Antialias 
            };
            
            _textPaint = new SKPaint
            {
                Color = _textColor,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
        }

        /// <summary>
        /// Width is the widest line and height is one line step per line; for example a 20 px font
        /// with two lines gives 2 × 24 = 48 px plus vertical padding. Empty text still splits into
        /// one empty line, so it measures as one line tall and zero wide.
        /// </summary>
        public override void Measure(SizeF availableSize)
        {
            if (_font == null) UpdateResources();

            // Handle multi-line
            var lines = _currentText.Split('\n');
            float maxW = 0;
            foreach (var line in lines)
            {
                float w = _font!.MeasureText(line);
                if (w > maxW) maxW = w;
            }

            // The 1.2 × size line step must match the one in DrawTextAt, or drawn lines would not
            // fit the measured height.
            float lineHeight = _font!.Size * 1.2f; 
            float totalH = lines.Length * lineHeight;

            DesiredSize = new SizeF(maxW + Padding.Left + Padding.Right, totalH + Padding.Top + Padding.Bottom);
        }

        /// <summary>
        /// Reports itself active while the transition is unfinished, even if the base animation has
        /// ended.
        /// </summary>
        public override bool UpdateAnimation(float deltaTime)
        {
            bool stillActive = base.UpdateAnimation(deltaTime);

            if (_transitionFraction < 1f)
            {
                var elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
                var duration = GetEffectiveDuration();
                
                // A duration of zero or less finishes at once. Otherwise, for example, 0.15 s
                // elapsed of a 0.3 s duration gives t = 0.5 before easing.
                float t = duration > 0f ? (float)Math.Clamp(elapsed / duration, 0.0, 1.0) : 1f;
                
                var easing = GetEffectiveEasing();
                _transitionFraction = ApplyEasing(t, easing);

                // Completion is detected only when the eased value reaches 1; the old text is then
                // dropped and the fraction pinned to exactly 1.
                if (_transitionFraction >= 1f)
                {
                    _oldText = null;
                    _transitionFraction = 1f;
                }
                else
                {
                    stillActive = true;
                }
                
                MarkDirty();
            }

            return stillActive;
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible) return;


            float cx = Bounds.Width / 2f;
            // Baseline of the first line, one font size below the top padding; Bounds.Width / 2 is
            // used as the horizontal centre of each line.
            float cy = Padding.Top + _font!.Size; // First baseline approx
            
            // Draws each line centred on xOffset. It works on a clone of the shared paint so the
            // per-call alpha and blur never leak into _textPaint.
            void DrawTextAt(SKCanvas canvas, string text, float xOffset, float opacity, float blur)
            {
                if (string.IsNullOrEmpty(text)) return;
                
                using (var p = _textPaint!.Clone())
                {
                    // Scales the existing alpha; for example alpha 255 at opacity 0.5 gives 127.5,
                    // which the byte cast truncates to 127.
                    p.Color = p.Color.WithAlpha((byte)(p.Color.Alpha * opacity));
                    if (blur > 0)
                    {
                        p.ImageFilter = SKImageFilter.CreateBlur(blur, blur);
                    }

                    var lines = text.Split('\n');
                    float lineHeight = _font!.Size * 1.2f;
                    // Lines run downward from the first baseline, matching Measure
                    float startY = cy;

                    for(int i=0; i<lines.Length; i++)
                    {
                        var line = lines[i];
                        float w = _font!.MeasureText(line);
                        float y = startY + i * lineHeight;
                        canvas.DrawText(line, xOffset - w / 2f, y, _font, p);
                    }
                }
            }

            if (_transitionFraction < 1f)
            {
                NeedsAnimation?.Invoke();
                // The slide distance is half the control width; with a 200 px width the old text
                // ends 100 px left of centre, and the new text starts 100 px right of it.
                float maxOffset = Bounds.Width * 0.5f;
                
                if (!string.IsNullOrEmpty(_oldText))
                {
                    // At fraction 0.25 the old text has oldT = 0.5, so it is at half opacity with
                    // 2.5 px blur, 25 px left of centre.
                    float oldT = (float)Math.Pow(_transitionFraction, fadeOutExponent);
                    float oldOpacity = 1f - oldT;
                    float oldBlur = maxBlur * oldT;
                    float oldXOffset = cx - (maxOffset * _transitionFraction);
                    DrawTextAt(canvas, _oldText, oldXOffset, oldOpacity, oldBlur);
                }

                if (!string.IsNullOrEmpty(_currentText))
                {
                    // At the same fraction 0.25 the new text has newT = 0.015625, so it is almost
                    // transparent with about 4.9 px blur, 75 px right of centre.
                    float newT = (float)Math.Pow(_transitionFraction, fadeInExponent);
                    float newOpacity = newT;
                    float newBlur = maxBlur * (1f - newT);
                    float newXOffset = cx + (maxOffset * (1f - _transitionFraction));
                    DrawTextAt(canvas, _currentText, newXOffset, newOpacity, newBlur);
                }
            }
            else
            {
                DrawTextAt(canvas, _currentText, cx, 1f, 0f);
            }
            
            IsDirty = false;
        }

        /// <summary>
        /// Reacts only when the global settings change for this control's own key and no
        /// per-control override is set. Restarting the clock makes the next UpdateAnimation
        /// recompute the fraction from about zero, so an unfinished transition replays from its
        /// start.
        /// </summary>
        private void OnAnimationChanged(AnimationKey key)
        {
            if (key == this.AnimationKey && OverrideDuration == null && OverrideEasing == null)
            {
                if (_transitionFraction < 1f)
                {
                    _animationStartTime = DateTime.Now;
                    MarkDirty();
                }
            }
        }

        private void OnFontPresetChanged(LabelFont font)
        {
            if (font == _fontPreset)
            {
                UpdateResources();
            }
        }
        /// <summary>
        /// Detaches from the binding and the static StyleManager events before disposing the native
        /// font and paint.
        /// </summary>
        public override void Dispose()
        {
            StyleManager.AnimationChanged -= OnAnimationChanged;
            StyleManager.FontPresetChanged -= OnFontPresetChanged;
            _binding.PropertyChanged -= OnBindingPropertyChanged;
            _textPaint?.Dispose();
            _font?.Dispose();
            base.Dispose();
        }
    }
}
