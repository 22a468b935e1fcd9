/*
 * Shows a Rhino-owned dialog window that draws its own frame with SkiaSharp: a rounded panel with
 * a title bar and close button above caller content, plus a drop shadow. The window is always
 * ShadowMargin larger than the frame on each side, and the surface centres the frame inside it.
 * Height requests are capped once, when the dialog is built, from the content and window limits.
 * Size changes arrive through the AnimateContent* methods. These grow the host window at once and
 * then ease the frame's width and body height toward the target over per-frame UpdateAnimation
 * calls. Each open dialog sits in LiveGpuDialogs from construction until its Closed event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using syrarix.Utils;
using Rhino;
using SkiaSharp;

namespace syrarix.UI
{
    /// <summary>
    /// The title strip is the drag area, minus the close button. Escape or the close glyph closes
    /// the dialog, and the frame is recoloured when the relevant theme colours change.
    /// </summary>
    public sealed class SyrarixSkiaModalDialog : SyrarixPopup, ILiveGpuDialog
    {
        /// <summary>
        /// Height of the title strip in DIPs, added on top of the body height to get the frame
        /// height.
        /// </summary>
        private const float TitleBarHeight = 44f;
        /// <summary>
        /// Space kept on every side of the frame so the blurred shadow fits inside the window; the
        /// window is 2 × 18 = 36 DIPs wider and taller than the frame.
        /// </summary>
        private const float ShadowMargin = 18f;

        /// <summary>
        /// Open dialogs; added in the constructor and removed in OnDialogClosed.
        /// </summary>
        internal static readonly List<ILiveGpuDialog> LiveGpuDialogs = new List<ILiveGpuDialog>();

        private readonly SkiaModalDialogSurface _surface;
        /// <summary>
        /// Body-height cap computed once from the constructor limits; every later resize is clamped
        /// to it.
        /// </summary>
        private readonly double _maxBodyHeight;
        /// <summary>
        /// Window width in DIPs at construction; read only when first centring over Rhino.
        /// </summary>
        private double _windowWidthDips;

        public SyrarixSkiaModalDialog(Core.Panel content, string title, int dialogWidth, double initialContentHeight, double maxContentHeight, int maxWindowHeight)
            : base(CreateSurface(content, title, dialogWidth, initialContentHeight, maxContentHeight, maxWindowHeight),
                   dialogWidth + ShadowMargin * 2f,
                   InitialWindowHeight(initialContentHeight, maxContentHeight, maxWindowHeight),
                   true,
                   false)
        {
            // Cast back to the concrete surface so its sizing, hit-test and close members are
            // reachable.
            _surface = (SkiaModalDialogSurface)SkiaContent.Panel;
            _maxBodyHeight = MaxBodyHeight(maxContentHeight, maxWindowHeight);
            _windowWidthDips = dialogWidth + ShadowMargin * 2d;

            DockTarget = PopupDockTarget.None;
            CloseOnDeactivate = false;
            AutoResizeToContentOnLayout = false;
            UseRhinoOwnerZOrder = true;
            Topmost = false;
            // Points inside the title strip act as the window caption, so dragging there moves the
            // window.
            CaptionHitTest = _surface.IsTitleDragPoint;

            // Close is queued on the dispatcher, so the window closes after the click handling
            // that raised the event returns, not during it.
            _surface.CloseRequested += () => Dispatcher.BeginInvoke(new Action(Close));
            // The visual region is the frame plus its shadow margin, taken fresh from the surface
            // each time it is asked for.
            VisualRegionProvider = () => new[] { _surface.VisualBounds };

            SkiaContent.PreviewKeyDown += OnPreviewKeyDown;
            StyleManager.ColorChanged += OnSkiaColorChanged;
            Closed += OnDialogClosed;

            LiveGpuDialogs.Add(this);
            // Positioning runs last, after the surface and handlers are in place, because it reads
            // the surface's current body height.
            CenterOverRhino();
        }

        /// <summary>
        /// Body height may not exceed the content cap or the window cap less the title bar, and
        /// never drops below 1. For example, content cap 600 and window cap 500 give min(600, 456)
        /// = 456.
        /// </summary>
        private static double MaxBodyHeight(double maxContentHeight, int maxWindowHeight)
        {
            return Math.Max(1d, Math.Min(maxContentHeight, maxWindowHeight - TitleBarHeight));
        }

        /// <summary>
        /// Same clamp as CreateSurface applies, turned into the whole window height: initial 300
        /// with a 456 cap gives 44 + 300 + 36 = 380 DIPs.
        /// </summary>
        private static float InitialWindowHeight(double initialContentHeight, double maxContentHeight, int maxWindowHeight)
        {
            double bodyHeight = Math.Max(1d, Math.Min(initialContentHeight, MaxBodyHeight(maxContentHeight, maxWindowHeight)));
            return (float)(TitleBarHeight + bodyHeight + ShadowMargin * 2d);
        }

        /// <summary>
        /// Static because it must run before the base constructor receives the surface; it clamps
        /// the initial body height with the same rule as InitialWindowHeight so window and frame
        /// agree.
        /// </summary>
        private static SkiaModalDialogSurface CreateSurface(Core.Panel content, string title, int dialogWidth, double initialContentHeight, double maxContentHeight, int maxWindowHeight)
        {
            double maxBody = MaxBodyHeight(maxContentHeight, maxWindowHeight);
            double initialBody = Math.Max(1d, Math.Min(initialContentHeight, maxBody));
            return new SkiaModalDialogSurface(content, title, dialogWidth, initialBody, maxBody, TitleBarHeight)
            {
                HorizontalAlignment = Core.HorizontalAlignment.Stretch,
                VerticalAlignment = Core.VerticalAlignment.Stretch
            };
        }

        /// <summary>
        /// Changes only the height and keeps the width the surface is already heading toward.
        /// </summary>
        public void AnimateContentHeight(double naturalPanelHeight, Action onComplete = null)
        {
            AnimateContentSize(_surface.TargetDialogWidth, naturalPanelHeight, onComplete);
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread the call is re-posted to the dispatcher
        /// and returns at once, and it is dropped if the dispatcher is shutting down.
        /// </summary>
        public void AnimateContentSize(double dialogWidth, double naturalPanelHeight, Action onComplete = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(new Action(() => AnimateContentSize(dialogWidth, naturalPanelHeight, onComplete)));
                }
                return;
            }

            // NaN or infinite sizes are ignored entirely rather than clamped.
            if (!double.IsFinite(dialogWidth) || !double.IsFinite(naturalPanelHeight))
                return;

            // The natural content height is capped here; the surface clamps it again with the same
            // limits.
            double bodyHeight = GetCappedBodyHeight(naturalPanelHeight);
            // The host only ever grows here (Math.Max against the current Width and Height), so a
            // shrinking frame animates inside the larger window and the transparent surround is
            // left empty.
            if (IsLoaded)
            {
                FitHost(
                    Math.Max(Width, Math.Max(1d, dialogWidth) + ShadowMargin * 2d),
                    Math.Max(Height, bodyHeight + TitleBarHeight + ShadowMargin * 2d));
            }

            // Passes the requested width unclamped; the surface keeps it at 1 or more.
            _surface.AnimateSize(dialogWidth, bodyHeight, onComplete);
        }

        /// <summary>
        /// Keeps the body height the surface is currently heading toward.
        /// </summary>
        public void AnimateContentWidth(double dialogWidth, Action onComplete = null)
        {
            AnimateContentSize(dialogWidth, _surface.TargetBodyHeight, onComplete);
        }

        /// <summary>
        /// Same rule as ClampBodyHeight in the surface, applied before resizing the host so the
        /// window is sized for the height that will actually be shown.
        /// </summary>
        private double GetCappedBodyHeight(double naturalPanelHeight)
        {
            return Math.Max(1d, Math.Min(_maxBodyHeight, naturalPanelHeight));
        }

        /// <summary>
        /// Resizes the native window in physical pixels while keeping its centre fixed, so growth
        /// is split evenly on both sides.
        /// </summary>
        private void FitHost(double widthDips, double heightDips)
        {
            Rectangle current = Win32Helpers.GetWindowLocation(Handle);
            double scale = Win32Helpers.GetWindowDipScale(Handle);
            // Falls back to 1 when the DPI query gives an unusable scale, so pixel sizes equal
            // DIPs.
            if (!double.IsFinite(scale) || scale <= 0d)
                scale = 1d;

            // Example: 436 DIPs at scale 1.5 gives 654 px; the minimum of 1 px keeps the rectangle
            // valid.
            int widthPx = Math.Max(1, (int)Math.Round(widthDips * scale));
            int heightPx = Math.Max(1, (int)Math.Round(heightDips * scale));
            // Skips the native call when the rounded size already matches.
            if (widthPx == current.Width && heightPx == current.Height)
                return;

            // Integer division recentres: a window at X 100, 600 px wide, growing to 654 px moves
            // to X 100 + (−54)/2 = 73.
            PinToPhysicalBounds(
                new Rectangle(current.X + (current.Width - widthPx) / 2, current.Y + (current.Height - heightPx) / 2, widthPx, heightPx),
                scale);
        }

        /// <summary>
        /// Escape closes the dialog, and marking the key handled stops it from reaching the
        /// content.
        /// </summary>
        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape)
                return;

            Close();
            e.Handled = true;
        }

        /// <summary>
        /// Only colours the frame or title bar use trigger a rethemed redraw; other keys are
        /// ignored.
        /// </summary>
        private void OnSkiaColorChanged(ColorKey key)
        {
            if (key == ColorKey.DialogBackground || key == ColorKey.Border || key == ColorKey.TextSecondary ||
                key == ColorKey.TextPrimary || key == ColorKey.Accent || key == ColorKey.AccentHover)
            {
                _surface.ApplyTheme();
                SkiaContent.SyncHostBackground();
                _surface.MarkDirty();
            }
        }

        /// <summary>
        /// Places the window centred on Rhino's main window using Rhino's DPI scale. If there is no
        /// main window handle or its bounds are empty, the window is left where it is.
        /// </summary>
        private void CenterOverRhino()
        {
            IntPtr rhinoHandle = RhinoApp.MainWindowHandle();
            if (rhinoHandle == IntPtr.Zero)
                return;

            Rectangle rhinoBounds = Win32Helpers.GetWindowLocation(rhinoHandle);
            if (rhinoBounds == Rectangle.Empty)
                return;

            double scale = Win32Helpers.GetWindowDipScale(rhinoHandle);
            if (scale <= 0d)
                scale = 1d;

            // Height comes from the surface's current body height, which already carries the clamp
            // from construction.
            double heightDips = TitleBarHeight + _surface.CurrentBodyHeight + ShadowMargin * 2d;
            int widthPx = Math.Max(1, (int)Math.Round(_windowWidthDips * scale));
            int heightPx = Math.Max(1, (int)Math.Round(heightDips * scale));
            // Example: Rhino at (0, 0, 1920, 1080), scale 1, window 436 × 380 gives left 742 and
            // top 350.
            int left = rhinoBounds.Left + (rhinoBounds.Width - widthPx) / 2;
            int top = rhinoBounds.Top + (rhinoBounds.Height - heightPx) / 2;
            PinToPhysicalBounds(new Rectangle(left, top, widthPx, heightPx), scale);
        }

        /// <summary>
        /// Undoes the constructor's registrations and stops any running size animation so the
        /// surface is no longer driven by the animation manager.
        /// </summary>
        private void OnDialogClosed(object sender, EventArgs e)
        {
            Closed -= OnDialogClosed;
            LiveGpuDialogs.Remove(this);
            StyleManager.ColorChanged -= OnSkiaColorChanged;
            VisualRegionProvider = null;
            _surface.StopSizeAnimation();
        }

        /// <summary>
        /// Fills the host and draws the frame centred within it at the animated width and
        /// title-bar-plus-body height, with the shadow painted beneath. Sizes move from the start
        /// values to the target values as _sizeProgress goes from 0 to 1, and the current values
        /// are what layout uses.
        /// </summary>
        private sealed class SkiaModalDialogSurface : Core.Panel
        {
            private readonly StackPanel _frame;
            private readonly Core.Panel _titleBar;
            private readonly WindowsCaptionCloseButton _closeButton;
            private readonly Label _titleLabel;
            /// <summary>
            /// Width currently laid out; between the start and target widths while animating.
            /// </summary>
            private float _dialogWidth;
            private float _startDialogWidth;
            private float _targetDialogWidth;
            private readonly float _maxBodyHeight;
            private readonly float _titleBarHeight;
            private readonly SKPaint _shadowPaint;
            /// <summary>
            /// Body height currently laid out, excluding the title bar.
            /// </summary>
            private float _currentBodyHeight;
            private float _startBodyHeight;
            private float _targetBodyHeight;
            /// <summary>
            /// Animation progress from 0 to 1 before easing.
            /// </summary>
            private float _sizeProgress;
            private bool _isSizeAnimating;
            /// <summary>
            /// Callback for the running size animation; cleared when the animation is stopped or
            /// finishes.
            /// </summary>
            private Action _sizeAnimationComplete;

            public event Action CloseRequested;

            public float TargetDialogWidth => _targetDialogWidth;

            public float TargetBodyHeight => _targetBodyHeight;

            /// <summary>
            /// Frame bounds grown by ShadowMargin on every side, matching the area the shadow can
            /// reach.
            /// </summary>
            public RectangleF VisualBounds => RectangleF.Inflate(_frame.Bounds, ShadowMargin, ShadowMargin);

            public float CurrentBodyHeight => _currentBodyHeight;

            public float CurrentDialogWidth => _dialogWidth;

            /// <summary>
            /// All start, target and current sizes begin equal, so no animation is pending until
            /// AnimateSize is called.
            /// </summary>
            public SkiaModalDialogSurface(Core.Panel content, string title, float dialogWidth, double initialBodyHeight, double maxBodyHeight, float titleBarHeight)
            {
                _dialogWidth = dialogWidth;
                _targetDialogWidth = dialogWidth;
                _startDialogWidth = dialogWidth;
                _currentBodyHeight = (float)initialBodyHeight;
                _startBodyHeight = _currentBodyHeight;
                _targetBodyHeight = _currentBodyHeight;
                _maxBodyHeight = (float)maxBodyHeight;
                _titleBarHeight = titleBarHeight;

                BackgroundColor = SKColors.Transparent;
                HorizontalAlignment = HorizontalAlignment.Stretch;
                VerticalAlignment = VerticalAlignment.Stretch;

                // Draws only the shadow, offset 5 down with a blur of 14. The shadow-only filter
                // keeps the rounded rectangle itself invisible, so the shadow sits under the
                // frame.
                _shadowPaint = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                    Color = SKColors.Black,
                    ImageFilter = SKImageFilter.CreateDropShadowOnly(0f, 5f, 14f, 14f, SKColors.Black.WithAlpha(120))
                };

                _titleLabel = new Label(title)
                {
                    IsEditable = false,
                    Font = LabelFont.Title,
                    Alignment = TextAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center
                };

                _closeButton = new WindowsCaptionCloseButton
                {
                    FixedWidth = WindowsCaptionCloseButton.CaptionButtonSize,
                    FixedHeight = WindowsCaptionCloseButton.CaptionButtonSize,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                // The button only raises CloseRequested; the dialog decides how to close.
                _closeButton.Clicked += () => CloseRequested?.Invoke();

                _titleBar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    FixedHeight = _titleBarHeight,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Top,
                    Padding = new Padding(14f, 0f, 0f, 0f),
                    Spacing = 8f
                };
                _titleBar.AddChild(_titleLabel);
                _titleBar.AddChild(_closeButton);

                // The content is stretched so it fills whatever body height the frame gets,
                // including while the height animates.
                content.HorizontalAlignment = HorizontalAlignment.Stretch;
                content.VerticalAlignment = VerticalAlignment.Stretch;

                _frame = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 0f,
                    CornerRadius = 8f,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                _frame.AddChild(_titleBar);
                _frame.AddChild(content);
                AddChild(_frame);

                // These settings supply the duration and easing that UpdateAnimation reads for its
                // size tween.
                AnimationKey = AnimationKey.Resize;
                OverrideDuration = 0.22f;
                OverrideEasing = EasingType.EaseOutCubic;

                ApplyTheme();
            }

            /// <summary>
            /// Called at construction and again on theme colour changes; the title bar uses one
            /// fixed colour for dark mode and another for light mode rather than a themed key.
            /// </summary>
            public void ApplyTheme()
            {
                _frame.BackgroundColor = StyleManager.GetColor(ColorKey.DialogBackground);
                _titleBar.BackgroundColor = StyleManager.CurrentTheme.IsDarkMode
                    ? new SKColor(29, 29, 31)
                    : new SKColor(244, 244, 244);
                _titleLabel.OverrideTextColor = StyleManager.GetColor(ColorKey.TextPrimary);
                _closeButton.ApplyTheme(StyleManager.GetColor(ColorKey.TextPrimary));
            }

            /// <summary>
            /// Starts easing from the present size toward the clamped target; calling again
            /// mid-animation restarts from the current in-between size and replaces the callback.
            /// </summary>
            public void AnimateSize(double width, double height, Action onComplete)
            {
                _startDialogWidth = _dialogWidth;
                _startBodyHeight = _currentBodyHeight;
                _targetDialogWidth = (float)Math.Max(1d, width);
                _targetBodyHeight = ClampBodyHeight(height);
                _sizeAnimationComplete = onComplete;
                _sizeProgress = 0f;
                _isSizeAnimating = true;

                // When both dimensions are already within half a DIP of the target, the size is
                // set directly and onComplete runs synchronously, before this method returns.
                if (Math.Abs(_targetDialogWidth - _dialogWidth) <= 0.5f &&
                    Math.Abs(_targetBodyHeight - _currentBodyHeight) <= 0.5f)
                {
                    SetSize(width, height);
                    onComplete?.Invoke();
                    return;
                }

                // Otherwise the surface asks for per-frame updates, a relayout and a redraw.
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
                NeedsLayout?.Invoke();
                MarkDirty();
            }

            /// <summary>
            /// Jumps straight to a size with no animation; the pending completion callback is
            /// dropped without being invoked.
            /// </summary>
            public void SetSize(double width, double height)
            {
                StopSizeAnimation();
                _dialogWidth = _startDialogWidth = _targetDialogWidth = (float)Math.Max(1d, width);
                _currentBodyHeight = _startBodyHeight = _targetBodyHeight = ClampBodyHeight(height);
                NeedsLayout?.Invoke();
                MarkDirty();
            }

            public void StopSizeAnimation()
            {
                _isSizeAnimating = false;
                _sizeAnimationComplete = null;
                AnimationManager.Unregister(this);
            }

            /// <summary>
            /// Each frame advances progress by deltaTime / duration. With a 0.22 s duration and a
            /// 0.011 s frame, that is 0.05 per frame, about 20 frames to reach 1. The 0.01 floor
            /// avoids dividing by zero.
            /// </summary>
            public override bool UpdateAnimation(float deltaTime)
            {
                bool baseAnimating = base.UpdateAnimation(deltaTime);
                if (!_isSizeAnimating)
                    return baseAnimating;

                _sizeProgress = Math.Clamp(_sizeProgress + deltaTime / Math.Max(0.01f, GetEffectiveDuration()), 0f, 1f);
                float eased = Helpers.ApplyEasing(_sizeProgress, GetEffectiveEasing());
                _dialogWidth = Helpers.Lerp(_startDialogWidth, _targetDialogWidth, eased);
                _currentBodyHeight = Helpers.Lerp(_startBodyHeight, _targetBodyHeight, eased);
                NeedsLayout?.Invoke();
                MarkDirty();

                if (_sizeProgress < 1f)
                    return true;

                // The flag and callback are cleared before invoking, so a callback that starts a
                // new AnimateSize installs its own state, and the return value then keeps
                // animating.
                _isSizeAnimating = false;
                Action completed = _sizeAnimationComplete;
                _sizeAnimationComplete = null;
                completed?.Invoke();
                return baseAnimating || _isSizeAnimating;
            }

            /// <summary>
            /// True for points inside the frame's title strip except over the close button; the
            /// empty-bounds guard returns false before the first layout.
            /// </summary>
            public bool IsTitleDragPoint(PointF point)
            {
                if (_frame.Bounds.IsEmpty || _titleBar.Bounds.IsEmpty)
                    return false;

                // Point is converted to frame-relative coordinates before the strip and button
                // tests.
                float x = point.X - _frame.Bounds.X;
                float y = point.Y - _frame.Bounds.Y;
                if (x < 0f || y < 0f || x >= _frame.Bounds.Width || y >= _titleBarHeight)
                    return false;

                RectangleF closeBounds = _closeButton.Bounds;
                bool overCloseButton = x >= closeBounds.X && x < closeBounds.X + closeBounds.Width &&
                                       y >= closeBounds.Y && y < closeBounds.Y + closeBounds.Height;
                return !overCloseButton;
            }

            /// <summary>
            /// Desires the whole available area so the surface covers the window, then gives the
            /// frame a fixed size matching the current animated dimensions.
            /// </summary>
            public override void Measure(SizeF availableSize)
            {
                DesiredSize = availableSize;
                float frameHeight = GetFrameHeight();
                _frame.FixedWidth = _dialogWidth;
                _frame.FixedHeight = frameHeight;
                _frame.Measure(new SizeF(_dialogWidth, frameHeight));
            }

            /// <summary>
            /// The frame is resized and re-measured here too, so arranging uses the current
            /// animated size. The frame is then centred, leaving the shadow margin around it.
            /// </summary>
            public override void Arrange(RectangleF finalRect)
            {
                Bounds = finalRect;
                float frameHeight = GetFrameHeight();
                _frame.FixedWidth = _dialogWidth;
                _frame.FixedHeight = frameHeight;
                _frame.Measure(new SizeF(_dialogWidth, frameHeight));
                // Example: surface 436 × 380 with a 400 × 344 frame gives left 18 and top 18.
                float left = (Bounds.Width - _dialogWidth) * 0.5f;
                float top = (Bounds.Height - frameHeight) * 0.5f;
                _frame.Arrange(new RectangleF(left, top, _dialogWidth, frameHeight));
            }

            public override void Draw(SKCanvas canvas)
            {
                if (!Visible)
                    return;

                // The shadow is drawn first so the frame paints over it.
                DrawShadow(canvas);
                base.Draw(canvas);
            }

            /// <summary>
            /// Ends any size animation before freeing the shadow paint so no further frame update
            /// runs against a disposed surface.
            /// </summary>
            public override void Dispose()
            {
                StopSizeAnimation();
                _shadowPaint.Dispose();
                base.Dispose();
            }

            private float ClampBodyHeight(double height)
            {
                return (float)Math.Max(1d, Math.Min(_maxBodyHeight, height));
            }

            private float GetFrameHeight()
            {
                return _titleBarHeight + _currentBodyHeight;
            }

            /// <summary>
            /// Draws a rounded rectangle matching the frame's bounds and corner radius; only its
            /// shadow appears.
            /// </summary>
            private void DrawShadow(SKCanvas canvas)
            {
                if (_frame.Bounds.IsEmpty)
                    return;

                var rect = new SKRect(_frame.Bounds.Left, _frame.Bounds.Top, _frame.Bounds.Right, _frame.Bounds.Bottom);
                canvas.DrawRoundRect(rect, _frame.CornerRadius, _frame.CornerRadius, _shadowPaint);
            }
        }

        /// <summary>
        /// Close glyph that fills its area with a hover or pressed background colour and switches
        /// the glyph to white in those states. Clicked is raised from a left-button click, not from
        /// mouse-up.
        /// </summary>
        private sealed class WindowsCaptionCloseButton : Control
        {
            public const float CaptionButtonSize = 32f;
            private const float GlyphFontSize = 10f;
            private const string CloseGlyph = "\uE8BB";

            private static readonly SKColor HoverBackground = new SKColor(196, 43, 28);
            private static readonly SKColor PressedBackground = new SKColor(153, 31, 21);

            private readonly SKTypeface _glyphTypeface;
            private readonly SKFont _glyphFont;
            private readonly SKPaint _glyphPaint;
            private readonly SKPaint _backgroundPaint;
            private bool _isHover;
            private bool _isPressed;
            /// <summary>
            /// Glyph colour when neither hovered nor pressed; set by ApplyTheme.
            /// </summary>
            private SKColor _normalGlyphColor = SKColors.White;

            public event Action Clicked;

            public WindowsCaptionCloseButton()
            {
                _glyphTypeface = DialogCloseGlyph.ResolveTypeface();
                _glyphFont = new SKFont(_glyphTypeface, GlyphFontSize, 1f, 0f)
                {
                    Subpixel = true,
                    Hinting = SKFontHinting.Full,
                    Edging = SKFontEdging.Antialias
                };
                _glyphPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
                _backgroundPaint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
            }

            public void ApplyTheme(SKColor normalGlyphColor)
            {
                _normalGlyphColor = normalGlyphColor;
                MarkDirty();
            }

            /// <summary>
            /// Uses the fixed size when set, otherwise CaptionButtonSize square, and takes no space
            /// while hidden.
            /// </summary>
            public override void Measure(SizeF availableSize)
            {
                DesiredSize = Visible
                    ? new SizeF(FixedWidth.GetValueOrDefault(CaptionButtonSize), FixedHeight.GetValueOrDefault(CaptionButtonSize))
                    : SizeF.Empty;
            }

            /// <summary>
            /// Drawing is in local coordinates (0,0 to Bounds size), and IsDirty is cleared once
            /// drawn.
            /// </summary>
            public override void Draw(SKCanvas canvas)
            {
                if (!Visible)
                    return;

                if (_isHover || _isPressed)
                {
                    _backgroundPaint.Color = _isPressed ? PressedBackground : HoverBackground;
                    canvas.DrawRect(0f, 0f, Bounds.Width, Bounds.Height, _backgroundPaint);
                }

                // The glyph is centred horizontally by its measured advance width.
                _glyphPaint.Color = _isHover || _isPressed ? SKColors.White : _normalGlyphColor;
                float glyphWidth = _glyphFont.MeasureText(CloseGlyph, (SKPaint)null);
                SKFontMetrics metrics = _glyphFont.Metrics;
                float x = (Bounds.Width - glyphWidth) * 0.5f;
                // Skia reports ascent as negative, so this baseline centres the ascent-to-descent
                // box: height 32, ascent −9, descent 2 gives (32 + 9 − 2) / 2 = 19.5.
                float y = (Bounds.Height - metrics.Ascent - metrics.Descent) * 0.5f;
                canvas.DrawText(CloseGlyph, x, y, _glyphFont, _glyphPaint);
                IsDirty = false;
            }

            protected override void OnMouseEnter(MouseEvent e)
            {
                base.OnMouseEnter(e);
                _isHover = true;
                MarkDirty();
            }

            /// <summary>
            /// Leaving also drops the pressed state, so pressing and dragging out removes the
            /// pressed colour.
            /// </summary>
            protected override void OnMouseLeave(MouseEvent e)
            {
                base.OnMouseLeave(e);
                _isHover = false;
                _isPressed = false;
                MarkDirty();
            }

            protected override bool HandlesMouseDown => true;

            /// <summary>
            /// Only an unhandled left press shows the pressed state.
            /// </summary>
            protected override void OnMouseDown(MouseEvent e)
            {
                if (e.Button != MouseButton.Left || e.Handled)
                    return;

                _isPressed = true;
                MarkDirty();
                e.Handled = true;
            }

            protected override bool HandlesMouseUp => true;

            /// <summary>
            /// Release only clears a press this button started; Clicked comes from OnMouseClick.
            /// </summary>
            protected override void OnMouseUp(MouseEvent e)
            {
                if (!_isPressed)
                    return;

                _isPressed = false;
                MarkDirty();
                e.Handled = true;
            }

            protected override bool HandlesMouseClick => true;

            /// <summary>
            /// Only an unhandled left click raises Clicked, and the click is marked handled.
            /// </summary>
            protected override void OnMouseClick(MouseEvent e)
            {
                if (e.Button != MouseButton.Left || e.Handled)
                    return;

                Clicked?.Invoke();
                e.Handled = true;
            }

            /// <summary>
            /// Releases the font and both paints this button created before the base cleanup.
            /// </summary>
            public override void Dispose()
            {
                _glyphFont.Dispose();
                _glyphPaint.Dispose();
                _backgroundPaint.Dispose();
                base.Dispose();
            }
        }
    }
}
