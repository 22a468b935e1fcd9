using System.Drawing;
using System.Reactive;
using syrarix.Data;
using SkiaSharp;

namespace syrarix.UI.Core
{
    /// <summary>
    /// Search field for the asset browser: a <see cref="TextBox"/> with a placeholder
    /// and a trailing clear button that clears the text when the field has content. The field
    /// height follows the outliner rows rather than the text-box default.
    /// </summary>
    internal sealed class AssetSearchField : Panel
    {
        internal const float FieldHeight = 22f;

        private const float ClearButtonSize = 22f;   // square hit/layout box for the clear control
        private const float ClearIconSize = 14f;     // painted glyph inside the clear box; ~4pt inset per side.
        private const float ClearButtonGap = 2f;
        private const float TextLeftInset = 10f;                                  // matches the asset/outliner row text inset while browsing
        private const float TextTopInset = 4f;
        private const float TextRightInset = 12f;                                 // right inset when the clear button is hidden

        private readonly TextBox _box;
        private readonly Icon _clearIcon;
        private readonly Button _clearButton;

        /// <summary>Fires whenever the query text changes.</summary>
        public event EventHandler? QueryChanged;

        /// <summary>
        /// A null text reads as empty, so callers never get null.
        /// </summary>
        public string Text => _box.Text ?? string.Empty;

        public string Placeholder
        {
            get => _box.Placeholder;
            set => _box.Placeholder = value;
        }

        internal Button ClearButton => _clearButton;

        public void SetText(string text) => _box.Text = text ?? string.Empty;

        public void Clear()
        {
            _box.Text = string.Empty;
            // Clearing also ends editing, so focus leaves the text box.
            _box.EndEditing();
        }

        public AssetSearchField()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Top;
            FixedHeight = FieldHeight;
            BackgroundColor = StyleManager.GetColor(ColorKey.SearchBackground);
            Padding = new Padding(0f);
            CornerRadius = 4f;
            EnableDropShadow = false;

            _box = new TextBox
            {
                Placeholder = "Search",
                ShowPlaceholderWhileEditing = true,
                CenterContentVertically = true,
                MaxVisibleLines = 1,
                Font = LabelFont.Default,
                Color = ColorKey.Text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Padding(0f)
            };
            // The clear button's visibility is recalculated on every text change, before listeners
            // hear about it.
            _box.TextChanged += (_, _) =>
            {
                UpdateClearButton();
                QueryChanged?.Invoke(this, EventArgs.Empty);
            };

            _clearIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Xmark_Circle.svg");
            _clearIcon.FixedWidth = ClearIconSize;
            _clearIcon.FixedHeight = ClearIconSize;
            _clearIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
            _clearIcon.VerticalAlignment = VerticalAlignment.Center;
            _clearIcon.HorizontalAlignment = HorizontalAlignment.Center;

            _clearButton = new Button(_clearIcon, null)
            {
                FixedWidth = ClearButtonSize,
                FixedHeight = ClearButtonSize,
                Padding = new Padding(3f),
                OffColor = SKColors.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                TooltipText = "Clear search",
                TooltipAnchor = Anchor.TopCenter,
                TooltipOffset = new SizeF(0f, -5f),
                Visible = false
            };
            // Marking mouse-down handled stops OnMouseDown from starting an edit under the clear
            // button.
            _clearButton.MouseDown.Subscribe(e => e.Handled = true);
            _clearButton.Clicked.Subscribe(_ => Clear());

            AddChild(_box);
            AddChild(_clearButton);
            StyleManager.ColorChanged += OnColorChanged;
        }

        // The text box is measured within the field's text slot; CenterContentVertically
        // then centers its single line within that slot.
        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }
            // An unconstrained or invalid width falls back to 200pt.
            float width = FixedWidth
                          ?? (float.IsFinite(availableSize.Width) && availableSize.Width > 0f
                              ? availableSize.Width
                              : 200f);
            float height = FixedHeight ?? FieldHeight;
            var (boxWidth, boxHeight) = TextSlotSize(width, height);
            _box.Measure(new SizeF(boxWidth, boxHeight));
            // The clear button is measured and arranged only while visible.
            if (_clearButton.Visible) _clearButton.Measure(new SizeF(ClearButtonSize, ClearButtonSize));
            DesiredSize = new SizeF(width, height);
        }

        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            var (boxWidth, boxHeight) = TextSlotSize(finalRect.Width, finalRect.Height);
            _box.Arrange(new RectangleF(TextLeftInset, TextTopInset, boxWidth, boxHeight));

            if (!_clearButton.Visible) return;
            // The button sits flush right and is centered vertically; at the default height of 22
            // this makes clearY 0.
            float clearY = (finalRect.Height - ClearButtonSize) * 0.5f;
            float clearX = finalRect.Width - ClearButtonSize;
            _clearButton.Arrange(new RectangleF(clearX, clearY, ClearButtonSize, ClearButtonSize));
        }

        // Shared by Measure and Arrange so both agree on the text slot; clamped at 1pt.
        private (float Width, float Height) TextSlotSize(float fieldWidth, float fieldHeight)
        {
            // The reserved right gap is 24pt with the clear button and 12pt without. For example,
            // width 200 gives a text slot of 166 or 178.
            float textRightGap = _clearButton.Visible
                ? ClearButtonSize + 2f
                : TextRightInset;
            float boxWidth = Math.Max(1f, fieldWidth - TextLeftInset - textRightGap);
            // 8pt is the 4pt top inset plus an equal bottom inset, giving a 14pt slot at the
            // default height.
            float boxHeight = Math.Max(1f, fieldHeight - 8f);
            return (boxWidth, boxHeight);
        }

        private void UpdateClearButton()
        {
            bool shouldShow = !string.IsNullOrEmpty(_box.Text);
            // Unchanged visibility skips the relayout.
            if (_clearButton.Visible == shouldShow) return;
            _clearButton.Visible = shouldShow;
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        // The clear button handles its own mouse-down, so this only runs for field
        // hits outside it; a left-down there hands focus to the text box.
        protected override bool HandlesMouseDown => true;

        protected override void OnMouseDown(MouseEvent e)
        {
            // Only an unhandled left button starts editing.
            if (e.Button != MouseButton.Left || e.Handled) return;
            _box.StartEditing(false);
            e.Handled = true;
        }

        private void OnColorChanged(ColorKey changedKey)
        {
            if (changedKey == ColorKey.SearchBackground)
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.SearchBackground);
                MarkDirty();
                return;
            }
            if (changedKey == ColorKey.IconColor)
            {
                _clearIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
                MarkDirty();
            }
        }

        public override void Dispose()
        {
            StyleManager.ColorChanged -= OnColorChanged;
            base.Dispose();
        }
    }
}
