/*
 * Holds global styling state in static dictionaries: font presets per LabelFont, a cache of
 * SkiaSharp typefaces keyed by weight, width and slant, theme-derived colors with per-key
 * overrides, and animation durations and easings. Typeface lookups go through GetTypeface, which
 * loads embedded font files on first use and keeps them until ClearTypefaceCache disposes them.
 * GetColor computes colors from CurrentTheme on every call unless an override is stored, so
 * switching themes needs no cache reset. Each setter stores its value first and then raises
 * FontPresetChanged, ColorChanged or AnimationChanged, so a handler that reads the value back sees
 * the new one.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using SkiaSharp;


namespace syrarix.UI.Core
{
    public static class StyleManager
    {
        /// <summary>
        /// Raised after a preset is replaced, and after SetTypeface for each preset whose style
        /// matches the new typeface.
        /// </summary>
        public static event Action<LabelFont>? FontPresetChanged;
        /// <summary>
        /// Raised per key when an override changes, and for every key on SetTheme.
        /// </summary>
        public static event Action<ColorKey>? ColorChanged;
        public static event Action<AnimationKey>? AnimationChanged;

        /// <summary>
        /// Setting this property directly raises no ColorChanged events; SetTheme does.
        /// </summary>
        public static Theme CurrentTheme { get; set; } = new Theme();

        /// <summary>
        /// Weights 100 to 900 match the embedded font files in CreateTypeface; width 5 is the
        /// normal width on SkiaSharp's width scale.
        /// </summary>
        public static readonly SKFontStyle Ultralight = new SKFontStyle(100, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Thin = new SKFontStyle(200, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Light = new SKFontStyle(300, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Regular = new SKFontStyle(400, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Medium = new SKFontStyle(500, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Semibold = new SKFontStyle(600, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Bold = new SKFontStyle(700, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Heavy = new SKFontStyle(800, 5, SKFontStyleSlant.Upright);
        public static readonly SKFontStyle Black = new SKFontStyle(900, 5, SKFontStyleSlant.Upright);

        /// <summary>
        /// SKFontStyle is a class, so the comparer below lets distinct instances with equal weight,
        /// width and slant share one cache entry; for example, a new SKFontStyle(700, 5, Upright)
        /// finds the typeface cached under Bold.
        /// </summary>
        private static readonly ConcurrentDictionary<SKFontStyle, SKTypeface> _typefaceCache = new ConcurrentDictionary<SKFontStyle, SKTypeface>(new FontStyleComparer());

        private sealed class FontStyleComparer : IEqualityComparer<SKFontStyle>
        {
            public bool Equals(SKFontStyle? x, SKFontStyle? y) =>
                ReferenceEquals(x, y) || (x != null && y != null && x.Weight == y.Weight && x.Width == y.Width && x.Slant == y.Slant);

            public int GetHashCode(SKFontStyle obj) => HashCode.Combine(obj.Weight, obj.Width, obj.Slant);
        }
        /// <summary>
        /// Created on the first Tutorial lookup and kept afterwards; ClearTypefaceCache does not
        /// touch it.
        /// </summary>
        private static readonly Lazy<SKTypeface> _tutorialTypeface = new Lazy<SKTypeface>(CreateTutorialTypeface);
        /// <summary>
        /// Reads an embedded resource by its manifest name; a missing resource throws
        /// FileNotFoundException rather than yielding a null typeface.
        /// </summary>
        private static SKTypeface LoadEmbeddedFont(string resourceName)
        {
            var assembly = typeof(StyleManager).Assembly;
            using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Embedded font not found: " + resourceName);
                return SKTypeface.FromStream(stream)!;
            }
        }
        /// <summary>
        /// Only the weight selects a file, so width and slant are ignored: the Italic preset
        /// (weight 300, italic) gets the Light file, though under its own cache key. Any weight
        /// outside the nine listed values, such as 450, gets SKTypeface.Default.
        /// </summary>
        private static SKTypeface CreateTypeface(int weight)
        {
            switch (weight)
            {
                case 100:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Ultralight.otf");
                case 200:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Thin.otf");
                case 300:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Light.otf");
                case 400:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Regular.otf");
                case 500:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Medium.otf");
                case 600:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Semibold.otf");
                case 700:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Bold.otf");
                case 800:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Heavy.otf");
                case 900:
                    return LoadEmbeddedFont("syrarix.UI.Core.Fonts.SF-Pro-Text-Black.otf");
                default:
                    return SKTypeface.Default;
            }
        }
        public static SKTypeface GetTypeface(SKFontStyle style)
        {
            // As with any ConcurrentDictionary.GetOrAdd, the factory can run more than once when
            // two threads miss at the same time, but only one result is stored.
            return _typefaceCache.GetOrAdd(style, s => CreateTypeface(s.Weight));
        }

        public static SKTypeface GetTypeface(LabelFont font, SKFontStyle style)
        {
            // The Tutorial font ignores the requested style and always uses the lazily chosen
            // tutorial face.
            if (font == LabelFont.Tutorial)
            {
                return _tutorialTypeface.Value;
            }

            return GetTypeface(style);
        }

        /// <summary>Disposes and clears cached typefaces. Presets are unchanged; next use reloads embedded fonts.</summary>
        public static void ClearTypefaceCache()
        {
            // Every cached typeface is disposed, including ones supplied through SetTypeface;
            // callers still holding them must fetch them again.
            foreach (var tf in _typefaceCache.Values)
                tf.Dispose();
            _typefaceCache.Clear();
        }

        private static SKTypeface CreateTutorialTypeface()
        {
            // Each installed family is tried in order, a missing one moves on to the next. If none is installed,
            // the embedded Regular face (weight 400) is used.
            return InstalledTypeface("Segoe Print")
                ?? InstalledTypeface("Bradley Hand ITC")
                ?? InstalledTypeface("Segoe Script")
                ?? CreateTypeface(Regular.Weight);
        }

        /// <summary>The installed family's typeface, or null where it is missing (FromFamilyName then answers the default).</summary>
        internal static SKTypeface InstalledTypeface(string family) =>
            SKTypeface.FromFamilyName(family) is { } tf && tf.FamilyName == family ? tf : null;

        /// <summary>
        /// Built-in presets that SetPreset replaces in place. The Tutorial entry's Bold style does
        /// not pick its typeface, because GetTypeface uses the tutorial face for that font.
        /// </summary>
        private static readonly Dictionary<LabelFont, FontPreset> _fontPresets = new Dictionary<LabelFont, FontPreset>
        {
            [LabelFont.Default] = new FontPreset { Size = 12, Style = Light },
            [LabelFont.DefaultBold] = new FontPreset { Size = 12, Style = Bold },
            [LabelFont.Header1] = new FontPreset { Size = 14, Style = Bold, LetterSpacing = 0.12f },
            [LabelFont.Header2] = new FontPreset { Size = 12, Style = Medium },
            [LabelFont.ToolTip] = new FontPreset { Size = 12, Style = Light },
            [LabelFont.Tutorial] = new FontPreset { Size = 14, Style = Bold },
            [LabelFont.Small] = new FontPreset { Size = 10, Style = Light },
            [LabelFont.SmallBold] = new FontPreset { Size = 10, Style = Medium },
            [LabelFont.Large] = new FontPreset { Size = 14, Style = Light },
            [LabelFont.LargeBold] = new FontPreset { Size = 14, Style = Bold },
            [LabelFont.DisplayBold] = new FontPreset { Size = 36, Style = Bold },
            [LabelFont.EightPoint] = new FontPreset { Size = 8, Style = Light },
            [LabelFont.Smaller] = new FontPreset { Size = 9, Style = Light },
            [LabelFont.Italic] = new FontPreset { Size = 12, Style = new SKFontStyle(300, 5, SKFontStyleSlant.Italic) }
        };

        public static FontPreset GetPreset(LabelFont font)
        {
            // A key without a preset gets a new size-16 preset on each call rather than a stored
            // one, so changes made to it are not kept.
            return _fontPresets.TryGetValue(font, out var preset) ? preset : new FontPreset { Size = 16 };
        }

        public static void SetPreset(LabelFont font, FontPreset preset)
        {
            // Null is rejected before storing, so GetPreset never returns a null preset.
            if (preset == null)
                throw new ArgumentNullException(nameof(preset));
            _fontPresets[font] = preset;
            FontPresetChanged?.Invoke(font);
        }

        public static void SetTypeface(SKFontStyle style, SKTypeface typeface)
        {
            if (typeface == null)
                throw new ArgumentNullException(nameof(typeface));
            // Replaces or seeds the cache entry for this style's key, so later GetTypeface calls
            // with any equal style return this typeface.
            _typefaceCache[style] = typeface;
            // Presets are matched on the same three fields as the cache comparer, and each match
            // raises FontPresetChanged once.
            foreach (var entry in _fontPresets)
            {
                var presetStyle = entry.Value.Style;
                if (presetStyle.Weight == style.Weight && presetStyle.Width == style.Width && presetStyle.Slant == style.Slant)
                {
                    FontPresetChanged?.Invoke(entry.Key);
                }
            }
        }

        /// <summary>
        /// Per-key colors set through SetColorOverride; they take precedence over theme values and
        /// survive SetTheme.
        /// </summary>
        private static readonly Dictionary<ColorKey, SKColor> _colorOverrides = new Dictionary<ColorKey, SKColor>();

        public static SKColor GetColor(ColorKey key)
        {
            // An override is returned as stored, with no theme adjustment.
            if (_colorOverrides.TryGetValue(key, out var overrideColor))
                return overrideColor;
            // Theme-derived keys call Lighten or Darken with a fraction that grows with emphasis,
            // e.g. ButtonOffHover at 0.1 and PanelScrollbarThumb at 0.45 in dark mode; other keys
            // return fixed RGB values chosen by IsDarkMode, or fixed values for both themes.
            switch (key)
            {
                case ColorKey.ButtonOn:
                    return CurrentTheme.IsDarkMode
                        ? CurrentTheme.Lighten(CurrentTheme.Secondary, 0.25f)
                        : CurrentTheme.Primary;
                case ColorKey.ButtonOnHover:
                    return CurrentTheme.IsDarkMode
                        ? CurrentTheme.Lighten(CurrentTheme.Secondary, 0.35f)
                        : CurrentTheme.Darken(CurrentTheme.Primary, 0.015f);
                case ColorKey.ButtonOff:
                    return CurrentTheme.Secondary;
                case ColorKey.ButtonOffHover:
                    return CurrentTheme.IsDarkMode
                        ? CurrentTheme.Lighten(CurrentTheme.Secondary, 0.1f)
                        : CurrentTheme.Darken(CurrentTheme.Secondary, 0.05f);
                case ColorKey.ToggleOnTrack:
                    return CurrentTheme.Primary;
                case ColorKey.ToggleOffTrack:
                    return CurrentTheme.Secondary;
                case ColorKey.ToggleKnobOn:
                    return CurrentTheme.Icon;
                case ColorKey.ToggleKnobOff:
                    return CurrentTheme.Primary;
                case ColorKey.PanelShadow:
                    return SKColors.Black.WithAlpha(64);
                case ColorKey.PanelScrollbarTrack:
                    // Secondary at half opacity (alpha 128).
                    return CurrentTheme.Secondary.WithAlpha(128);
                case ColorKey.PanelScrollbarThumb:
                    return CurrentTheme.IsDarkMode
                        ? CurrentTheme.Lighten(CurrentTheme.Secondary, 0.45f)
                        : CurrentTheme.Darken(CurrentTheme.Secondary, 0.3f);
                case ColorKey.SelectionHighlight:
                    return CurrentTheme.IsDarkMode
                        ? CurrentTheme.Lighten(CurrentTheme.Secondary, 1.00f).WithAlpha(160)
                        : CurrentTheme.Darken(CurrentTheme.Secondary, 0.3f).WithAlpha(128);
                case ColorKey.TooltipBackground:
                    return CurrentTheme.IsDarkMode
                        ? CurrentTheme.Lighten(CurrentTheme.Primary, 0.30f)
                        : CurrentTheme.Lighten(CurrentTheme.Secondary, 0.4f);
                case ColorKey.IconColor:
                    return CurrentTheme.Icon;
                case ColorKey.Text:
                    return CurrentTheme.Text;
                case ColorKey.PanelBackground:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(45, 45, 45)
                        : new SKColor(235, 235, 235);
                case ColorKey.DialogBackground:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(55, 55, 55)
                        : SKColors.White;
                case ColorKey.InputFieldBackground:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(62, 62, 62)
                        : new SKColor(245, 245, 245);
                case ColorKey.HudBackground:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(50, 50, 50, 200)
                        : new SKColor(235, 235, 235, 180);
                case ColorKey.OverlayCurtain:
                    return CurrentTheme.IsDarkMode
                        ? SKColors.Black.WithAlpha(180)
                        : SKColors.White.WithAlpha(200);
                case ColorKey.SearchBackground:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(55, 55, 55)
                        : SKColors.White;
                case ColorKey.TextOverridden:
                // TextOverridden shares Warning's colors.
                case ColorKey.Warning:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(255, 179, 71)
                        : new SKColor(191, 105, 0);
                case ColorKey.Focus:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(70, 70, 70)
                        : new SKColor(250, 250, 250);
                case ColorKey.Accent:
                    return CurrentTheme.Accent;
                case ColorKey.AccentHover:
                    return CurrentTheme.IsDarkMode
                        ? CurrentTheme.Lighten(CurrentTheme.Accent, 0.15f)
                        : CurrentTheme.Darken(CurrentTheme.Accent, 0.1f);
                case ColorKey.AccentMuted:
                    return CurrentTheme.Accent.WithAlpha(70);
                case ColorKey.AccentMutedHover:
                    return CurrentTheme.Accent.WithAlpha(110);
                case ColorKey.SoftAccent:
                    return CurrentTheme.Lighten(CurrentTheme.Accent, 0.3f);
                case ColorKey.TextSecondary:
                    return CurrentTheme.Text.WithAlpha(160);
                case ColorKey.ErrorBarSecondaryTick:
                    return CurrentTheme.Text.WithAlpha(90);
                case ColorKey.Border:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(80, 80, 80)
                        : new SKColor(205, 205, 205);
                case ColorKey.Border_Strong:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(110, 110, 110)
                        : new SKColor(170, 170, 170);
                case ColorKey.Error:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(235, 87, 87)
                        : new SKColor(200, 40, 40);
                case ColorKey.Teal:
                    return new SKColor(0, 150, 136);
                case ColorKey.DialogStarPink:
                    return new SKColor(236, 72, 153);
                case ColorKey.SurfaceDim:
                    return CurrentTheme.Darken(CurrentTheme.Secondary, 0.1f);
                case ColorKey.SurfaceSunken:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(38, 38, 38)
                        : new SKColor(225, 225, 225);
                case ColorKey.PanelBackgroundAlt:
                    return CurrentTheme.IsDarkMode
                        ? new SKColor(52, 52, 52)
                        : new SKColor(228, 228, 228);
                // The trace toolbar keeps a dark look in both themes.
                case ColorKey.BackgroundDark:
                    return new SKColor(30, 30, 30);
                case ColorKey.BackgroundMedium:
                    return new SKColor(50, 50, 50);
                case ColorKey.BackgroundAccent:
                    return new SKColor(75, 75, 75);
                case ColorKey.BackgroundLight:
                    return new SKColor(230, 230, 230);
                case ColorKey.MediumGray:
                    return new SKColor(128, 128, 128);
                default:
                    // Keys not listed here come back fully transparent instead of throwing.
                    return SKColors.Transparent;
            }
        }

        /// <summary>
        /// Picks black or white text from the relative luminance of the background: each sRGB
        /// channel is linearized and then weighted 0.2126, 0.7152 and 0.0722.
        /// </summary>
        public static SKColor GetContrastingTextColor(SKColor backgroundColor)
        {
            double ToLinear(byte channel)
            {
                double c = channel / 255.0;
                return (c <= 0.03928)
                    ? c / 12.92
                    : Math.Pow((c + 0.055) / 1.055, 2.4);
            }

            double r = ToLinear(backgroundColor.Red);
            double g = ToLinear(backgroundColor.Green);
            double b = ToLinear(backgroundColor.Blue);

            double luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            // 0.179 is where the contrast ratio with black equals the ratio with white, since (L +
            // 0.05) / 0.05 = 1.05 / (L + 0.05) gives L ≈ 0.179. Mid-gray 128,128,128 linearizes to
            // about 0.216 per channel, so its luminance of 0.216 picks black.
            return luminance > 0.179 ? SKColors.Black : SKColors.White;
        }

        public static void SetColorOverride(ColorKey key, SKColor color)
        {
            // The event fires even when the stored value is unchanged.
            _colorOverrides[key] = color;
            ColorChanged?.Invoke(key);
        }

        public static void ClearColorOverride(ColorKey key)
        {
            // Raises ColorChanged even when no override existed, so listeners redraw with the
            // theme value either way.
            _colorOverrides.Remove(key);
            ColorChanged?.Invoke(key);
        }

        public static void SetTheme(Theme newTheme)
        {
            // Overrides stay in place, so keys with an override keep their color after the switch.
            CurrentTheme = newTheme ?? throw new ArgumentNullException(nameof(newTheme));

            // Every key is announced because any theme-derived color may change; Distinct makes
            // enum members that share a value raise only one event.
            foreach (ColorKey key in Enum.GetValues<ColorKey>().Distinct())
            {
                ColorChanged?.Invoke(key);
            }
        }

        private static readonly Dictionary<AnimationKey, float> _animationDurations = new Dictionary<AnimationKey, float>
        {
            [AnimationKey.Default] = 0.15f,
            [AnimationKey.Rotation] = 0.2f,
            [AnimationKey.Expansion] = 0.2f
        };

        private static readonly Dictionary<AnimationKey, EasingType> _animationEasings = new Dictionary<AnimationKey, EasingType>
        {
            [AnimationKey.Default] = EasingType.EaseOutQuad,
            [AnimationKey.Rotation] = EasingType.EaseInOutQuad,
            [AnimationKey.Expansion] = EasingType.EaseOutCubic
        };

        public static float GetAnimationDuration(AnimationKey key)
        {
            // Missing keys get 0.15, which matches the built-in Default entry.
            return _animationDurations.TryGetValue(key, out var duration) ? duration : 0.15f;
        }

        public static void SetAnimationDuration(AnimationKey key, float duration)
        {
            // Zero or negative durations are rejected before storing, so no event fires for them.
            if (duration <= 0)
                throw new ArgumentOutOfRangeException(nameof(duration));

            _animationDurations[key] = duration;
            AnimationChanged?.Invoke(key);
        }

        public static EasingType GetAnimationEasing(AnimationKey key)
        {
            // Missing keys fall back to Linear, not to the Default entry's EaseOutQuad.
            return _animationEasings.TryGetValue(key, out var easing) ? easing : EasingType.Linear;
        }

        public static void SetAnimationEasing(AnimationKey key, EasingType easing)
        {
            // Any easing is accepted, and the event fires after the store.
            _animationEasings[key] = easing;
            AnimationChanged?.Invoke(key);
        }
    }
}
