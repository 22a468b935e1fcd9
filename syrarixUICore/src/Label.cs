/*
 * Draws one line of text inside a control and, when editable, turns it into an in-place
 * single-line editor with a caret, mouse and keyboard selection, clipboard copy and paste, and a
 * blinking caret driven by AnimationManager. The text can be set directly or taken from a
 * StringBinding or a NumericalBinding, and EndEditing writes edits back to whichever binding is
 * present. Property setters only set the _layoutInvalid and _glyphsInvalid flags and call
 * MarkDirty. UpdateLayout runs lazily from Draw and the mouse handlers and computes metrics,
 * width, alignment and, for letter-spaced fonts, a positioned glyph blob. Width measurement, hit
 * testing, caret placement and drawing each choose among three paths: custom letter spacing with
 * per-glyph positions, FontFallback, or plain SKFont calls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Holds shared caret state: the caret index _cursorPosition and the anchor _selectionStart both
/// index DisplayText, which has the same length as Text, so one index serves both strings.
/// </summary>
public class Label : Control
{
    /// <summary>
    /// Raised only when the stored text actually changes, after layout has been invalidated and
    /// NeedsLayout has been invoked.
    /// </summary>
    public event EventHandler? TextChanged;
    /// <summary>
    /// Raised before any built-in key handling; a handler that sets Handled stops the label from
    /// processing that key.
    /// </summary>
    public event EventHandler<KeyEvent>? KeyDown;

    /// <summary>
    /// Setting Text invokes NeedsLayout because a new string can change the label's desired width.
    /// </summary>
    public string Text
    {
        get => _text;
        set => SetText(value, requestLayout: true);
    }

    /// <summary>
    /// Changes the text without invoking NeedsLayout, for callers whose bounds do not depend on the
    /// text. The layout is still recomputed on the next draw because SetText sets _layoutInvalid.
    /// </summary>
    internal void SetTextInFixedBounds(string value)
    {
        SetText(value, requestLayout: false);
    }

    /// <summary>
    /// Assigning a value equal to the current text (ordinal string equality) does nothing and
    /// raises no event.
    /// </summary>
    private void SetText(string value, bool requestLayout)
    {
        if (_text != value)
        {
            _text = value;
            _layoutInvalid = true; // Forza il ricalcolo della larghezza del testo
            _glyphsInvalid = true;
            MarkDirty();
            if (requestLayout)
            {
                NeedsLayout?.Invoke();
            }

            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    
    /// <summary>
    /// The key is resolved through StyleManager, but UpdatePaintColor uses OverrideTextColor
    /// instead whenever that has a value.
    /// </summary>
    public ColorKey Color
    {
        get => _color;
        set
        {
            if (_color == value) return;
            _color = value;
            UpdatePaintColor();
            MarkDirty();
        }
    }

    private ColorKey _color = ColorKey.Text;

    /// <summary>
    /// When non-null, this colour wins over Color for both the text paint and the caret paint.
    /// </summary>
    private SKColor? _overrideTextColor = null;

    public SKColor? OverrideTextColor
    {
        get => _overrideTextColor;
        set
        {
            if (_overrideTextColor == value) return;
            _overrideTextColor = value;
            UpdatePaintColor();
            MarkDirty();
        }
    }

    /// <summary>
    /// Used when the text fits the content width. When it overflows, it is used only if
    /// OverflowAlignment is null.
    /// </summary>
    public TextAlignment Alignment
    {
        get => _alignment;
        set
        {
            if (_alignment == value) return;
            _alignment = value;
            _layoutInvalid = true;
            MarkDirty();
        }
    }

    /// <summary>
    /// Consulted only when the measured text width exceeds the padded content width.
    /// </summary>
    public TextAlignment? OverflowAlignment
    {
        get => _overflowAlignment;
        set
        {
            if (_overflowAlignment == value) return;
            _overflowAlignment = value;
            _layoutInvalid = true;
            MarkDirty();
        }
    }

    /// <summary>
    /// When set, UpdateNumericalText passes the raw CurrentValue to this delegate with no
    /// conversion to DisplayUnit. NumericalParser replaces the default unit parsing in EndEditing,
    /// and a null or non-finite result leaves the binding unchanged.
    /// </summary>
    public Func<double, string> NumericalFormatter { get; set; } = null!;
    public Func<string, double?> NumericalParser { get; set; } = null!;

    /// <summary>
    /// Changing the preset rebuilds the SKFont and both paints through UpdateFont, which also
    /// invalidates the glyph cache.
    /// </summary>
    public LabelFont Font
    {
        get => _fontType;
        set
        {
            if (_fontType == value) return;
            _fontType = value;
            UpdateFont();
            _layoutInvalid = true;
            MarkDirty();
        }
    }

    public Padding Padding
    {
        get => _padding;
        set
        {
            if (_padding == value) return;
            _padding = value;
            _layoutInvalid = true;
            MarkDirty();
        }
    }

    /// <summary>
    /// IsEditable controls focusability. It also controls HitTest, which returns null when the
    /// label is not editable, so such a label receives no pointer input. StartEditing returns
    /// immediately when it is false.
    /// </summary>
    public bool IsEditable { get; set; } = true;

    public override bool CanFocus => IsEditable;

    /// <summary>
    /// Assigning false directly only leaves edit mode and does not write the text back to a
    /// binding; only EndEditing does that.
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (_isEditing == value) return;
            _isEditing = value;

            if (value)
            {
                SetFocus();
            }
            else
            {
                // _isEditing is already false here, so ResetSelection only clears the anchor and
                // does not restart the blink animation that is unregistered on the next line.
                if (FocusedControl == this) FocusedControl = null;
                ResetSelection();
                AnimationManager.Unregister(this);
            }

            MarkDirty();
        }
    }

    /// <summary>
    /// The change handler is moved from the old UnitBinding to the new one, so only the current
    /// display unit can trigger a reformat.
    /// </summary>
    public UnitBinding DisplayUnit
    {
        get => _displayUnit;
        set
        {
            if (_displayUnit != value)
            {
                _displayUnit.PropertyChanged -= OnDisplayUnitChanged;
                _displayUnit = value;
                _displayUnit.PropertyChanged += OnDisplayUnitChanged;

                if (_numericalBinding != null)
                {
                    UpdateNumericalText();
                }
            }
        }
    }

    /// <summary>
    /// Affects only the default formatting path of UpdateNumericalText, not NumericalFormatter.
    /// </summary>
    public int DecimalPlaces
    {
        get => _decimalPlaces;
        set
        {
            if (_decimalPlaces != value)
            {
                _decimalPlaces = value;
                if (_numericalBinding != null)
                {
                    UpdateNumericalText();
                }

                MarkDirty();
            }
        }
    }

    /// <summary>
    /// When true, UpdateNumericalText still converts the value to DisplayUnit but passes Unit.Meter
    /// as the unit argument to GetStringWithUnitSymbol.
    /// </summary>
    public bool HideUnitSuffix
    {
        get => _hideUnitSuffix;
        set
        {
            if (_hideUnitSuffix != value)
            {
                _hideUnitSuffix = value;
                if (_numericalBinding != null)
                {
                    UpdateNumericalText();
                }

                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Re-reads the bound value. A numerical binding is checked first, then a string binding; with
    /// neither, nothing happens.
    /// </summary>
    public void RefreshValue()
    {
        if (_numericalBinding != null)
        {
            UpdateNumericalText();
        }
        else if (_stringBinding != null)
        {
            Text = _stringBinding.Text;
        }
    }

    /// <summary>
    /// Toggling changes the drawn string, so both the layout and the glyph cache are invalidated.
    /// </summary>
    public bool IsPassword
    {
        get => _isPassword;
        set
        {
            if (_isPassword != value)
            {
                _isPassword = value;
                _layoutInvalid = true;
                _glyphsInvalid = true;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Masks each UTF-16 char with one '*', for example "abc" becomes "***", so caret and selection
    /// indices stay valid for both strings.
    /// </summary>
    private string DisplayText
    {
        get
        {
            if (!_isPassword) return _text;
            return new string('*', _text.Length);
        }
    }

#pragma warning disable CS0169, CS0414 // Campi non utilizzati
    private bool _isPassword = false;
    /// <summary>
    /// Milliseconds, compared against TotalMilliseconds in UpdateAnimation: the caret toggles
    /// visibility about every 450 ms.
    /// </summary>
    private const double CursorBlinkInterval = 450;
    private string _text = string.Empty;
    /// <summary>
    /// -1 means there is no selection anchor. The selected range runs between this anchor and
    /// _cursorPosition in either order.
    /// </summary>
    private int _selectionStart = -1;
    private TextAlignment _alignment = TextAlignment.Center;
    private TextAlignment? _overflowAlignment = null;
    private LabelFont _fontType = LabelFont.Custom;
    private Padding _padding = new Padding();
    private bool _isEditing = false;
    private int _cursorPosition = 0;
    private DateTime _lastBlinkTime = DateTime.Now;
    private bool _showCursor = false;

    // --- STATE: ASSETS & GEOMETRY ---
    private SKTypeface _typeface = null!;
    private SKFont _font = null!;
    private SKPaint _textPaint = null!;
    private SKPaint _cursorPaint = null!;
    private SKPaint _highlightPaint = null!;
    private SKFontMetrics _metrics;
    private SKRect _clipRect;
    /// <summary>
    /// _alignedX is the text origin after alignment; _x is the origin actually used for drawing and
    /// hit testing, and includes horizontal scrolling while editing.
    /// </summary>
    private float _textWidth, _textHeight, _contentWidth, _contentHeight, _x, _alignedX, _scrollX;
    private float _verticalOffset, _textTop, _y, _highlightY;
    private bool _layoutInvalid = true;
    /// <summary>
    /// True from mouse down to mouse up; OnMouseMove ignores movement unless it is set.
    /// </summary>
    private bool isMouseDownForSelection = false;
    private StringBinding _stringBinding = null!;
    private NumericalBinding _numericalBinding = null!;
    private UnitBinding _displayUnit = new UnitBinding { Unit = Data.Unit.Meter };
    private int _decimalPlaces = 2;
    private bool _hideUnitSuffix = false;

    /// <summary>
    /// Pixels added between adjacent glyphs, never after the last one, derived from the preset's
    /// LetterSpacing times the font size.
    /// </summary>
    private float _extraSpacing = 0f;
    /// <summary>
    /// Glyph ids and their left-edge x positions. They are built only on the custom-spacing path of
    /// UpdateLayout and are read by GetPositionFromX, CaretOffset and Draw.
    /// </summary>
    private ushort[] _glyphs = null!;
    private SKPoint[] _positions = null!;
    private bool _useCustomSpacing = false;
    /// <summary>
    /// Set only by the non-custom branch of UpdateLayout; Draw and CaretOffset use it to choose
    /// FontFallback measuring and drawing.
    /// </summary>
    private bool _needsFontFallback = false;
    private SKTextBlob _textBlob = null!;
    /// <summary>
    /// Checked only on the custom-spacing path, where it decides whether the glyphs, positions and
    /// text blob are rebuilt.
    /// </summary>
    private bool _glyphsInvalid = true;
#pragma warning restore CS0169, CS0414 // Ripristino

    /// <summary>
    /// InitializeLabel runs first so that _font and the paints exist before the Text setter marks
    /// the layout dirty.
    /// </summary>
    public Label(string text)
    {
        InitializeLabel();
        Text = text;
    }

    /// <summary>
    /// The chained constructor assigns the text before the binding field is set, so the initial
    /// value is shown but nothing is written back.
    /// </summary>
    public Label(StringBinding binding)
        : this(binding.Text)
    {
        _stringBinding = binding;
        _stringBinding.PropertyChanged += OnBindingPropertyChanged;
    }

    /// <summary>
    /// Starts with empty text, attaches the binding, then formats the current value into Text.
    /// </summary>
    public Label(NumericalBinding binding)
        : this("")
    {
        _numericalBinding = binding;
        _numericalBinding.PropertyChanged += OnBindingPropertyChanged;
        UpdateNumericalText();
    }

    /// <summary>
    /// Subscribes to static StyleManager events, which hold a reference to this label until Dispose
    /// unsubscribes.
    /// </summary>
    private void InitializeLabel()
    {
        _highlightPaint = new SKPaint
        {
            Color = StyleManager.GetColor(ColorKey.SelectionHighlight),
            Style = SKPaintStyle.Fill
        };

        StyleManager.FontPresetChanged += OnFontPresetChanged;
        StyleManager.ColorChanged += OnColorChanged;
        _displayUnit.PropertyChanged += OnDisplayUnitChanged;

        UpdateFont();
    }

    /// <summary>
    /// A string binding reacts only to its Text property. A numerical binding reformats on changes
    /// to CurrentValue, Unit or IsVarying and ignores other names.
    /// </summary>
    private void OnBindingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_stringBinding != null && e.PropertyName == nameof(StringBinding.Text))
        {
            Text = _stringBinding.Text;
        }
        else if (_numericalBinding != null)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue) ||
                e.PropertyName == nameof(NumericalBinding.Unit) ||
                e.PropertyName == nameof(NumericalBinding.IsVarying))
            {
                UpdateNumericalText();
            }
        }
    }

    private void OnFontPresetChanged(LabelFont changedFont)
    {
        if (changedFont == Font)
        {
            UpdateFont();
            _layoutInvalid = true;
            MarkDirty();
        }
    }

    /// <summary>
    /// The two checks are independent, so a key that is both the text colour and SelectionHighlight
    /// updates both paints.
    /// </summary>
    private void OnColorChanged(ColorKey changedKey)
    {
        if (changedKey == Color)
        {
            UpdatePaintColor();
            MarkDirty();
        }

        if (changedKey == ColorKey.SelectionHighlight)
        {
            _highlightPaint.Color = StyleManager.GetColor(changedKey);
            MarkDirty();
        }
    }

    private void OnDisplayUnitChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UnitBinding.Unit))
        {
            if (_numericalBinding != null)
            {
                UpdateNumericalText();
            }
        }
    }

    /// <summary>
    /// Checks run in priority order: IsVarying shows "varying", then NumericalFormatter, then
    /// conversion from the binding's unit to DisplayUnit. If ConvertUnit fails, Text keeps its
    /// previous value.
    /// </summary>
    private void UpdateNumericalText()
    {
        if (_numericalBinding == null) return;

        if (_numericalBinding.IsVarying)
        {
            Text = "varying";
            return;
        }

        if (NumericalFormatter != null)
        {
            Text = NumericalFormatter(_numericalBinding.CurrentValue);
            return;
        }

        if (syrarix.Data.Units.ConvertUnit(
                _numericalBinding.CurrentValue,
                _numericalBinding.Unit,
                DisplayUnit.Unit,
                out double displayValue))
        {
            Text = syrarix.Data.Units.GetStringWithUnitSymbol(displayValue,
                HideUnitSuffix ? Data.Unit.Meter : DisplayUnit.Unit, DecimalPlaces);
        }
    }

    /// <summary>
    /// Losing focus commits the edit through EndEditing before the base handling runs.
    /// </summary>
    protected override void OnLostFocus()
    {
        if (IsEditing) EndEditing();
        base.OnLostFocus();
    }

    /// <summary>
    /// The null checks cover calls made before UpdateFont has created the paints.
    /// </summary>
    private void UpdatePaintColor()
    {
        var c = _overrideTextColor ?? StyleManager.GetColor(Color);
        if (_textPaint != null) _textPaint.Color = c;
        if (_cursorPaint != null) _cursorPaint.Color = c;
    }

    /// <summary>
    /// Disposes the previous native font, paints and blob before creating new ones. The typeface is
    /// fetched from StyleManager and is not disposed here.
    /// </summary>
    private void UpdateFont()
    {
        _textPaint?.Dispose();
        _font?.Dispose();
        _cursorPaint?.Dispose();
        _textBlob?.Dispose();

        var fontPreset = StyleManager.GetPreset(Font);
        var size = fontPreset.Size;
        var style = fontPreset.Style;
        var c = _overrideTextColor ?? StyleManager.GetColor(Color);

        _typeface = StyleManager.GetTypeface(style);
        _font = new SKFont(_typeface, size, 1.0f, 0f);
        _font.Subpixel = true;
        _font.Hinting = SKFontHinting.Full;
        _font.Edging = SKFontEdging.Antialias;

        _textPaint = new SKPaint
        {
            Color = c,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        _cursorPaint = new SKPaint
        {
            Color = c,
            IsAntialias = true,
            Style = SKPaintStyle.StrokeAndFill,
            StrokeWidth = 1.2f
        };

        // For example, LetterSpacing 0.05 at size 20 adds 1 pixel between each pair of glyphs.
        _extraSpacing = fontPreset.LetterSpacing * size;
        // Any spacing larger than a tiny epsilon switches measuring, hit testing and drawing to
        // the positioned-glyph path.
        _useCustomSpacing = Math.Abs(_extraSpacing) > 0.0001f;

        _layoutInvalid = true;
        _glyphsInvalid = true;
    }

    /// <summary>
    /// Maps an x offset from the text origin to the nearest caret index from 0 to Text.Length. A
    /// binary search finds the last character that starts at or before relX, then the caret moves
    /// after that character when relX lies past its midpoint.
    /// </summary>
    private int GetPositionFromX(float relX)
    {
        if (relX <= 0) return 0;
        if (relX >= _textWidth) return Text.Length;

        if (_useCustomSpacing)
        {
            // For example, with positions 0, 10, 20 and a text width of 30, relX 14 finds lo = 1
            // with a width of 10 and returns 1 because 4 < 5, while relX 16 returns 2.
            int lo = 0;
            int hi = _positions.Length - 1;

            while (lo < hi)
            {
                // Rounding mid upward guarantees that lo = mid makes progress; rounding down would
                // loop forever once hi = lo + 1.
                int mid = (lo + hi + 1) / 2;
                if (_positions[mid].X <= relX)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            float charPosX = _positions[lo].X;
            float charWidth = (lo < _positions.Length - 1 ? _positions[lo + 1].X : _textWidth) - charPosX;
            float threshold = charWidth / 2f;

            if (relX - charPosX < threshold)
            {
                return lo;
            }
            else
            {
                return lo + 1;
            }
        }
        else
        {
            int lo = 0;
            int hi = Text.Length;

            // The same upper-biased search, measuring prefixes of the displayed text. Each step
            // costs one measurement, so the search makes O(log n) measurements.
            string shown = DisplayText;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                float widthAtMid = CaretOffset(shown, mid);

                if (widthAtMid <= relX)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            // Because relX is below the full text width, lo stays below Text.Length, so lo + 1 is
            // still a valid prefix length.
            float widthAtLo = CaretOffset(shown, lo);
            float widthAtNext = CaretOffset(shown, lo + 1);
            float charWidth = widthAtNext - widthAtLo;
            float threshold = charWidth / 2f;

            if (relX - widthAtLo < threshold)
            {
                return lo;
            }
            else
            {
                return lo + 1;
            }
        }
    }

    protected override bool HandlesMouseDoubleClick => true;

    /// <summary>
    /// A double click enters edit mode and selects the whole text.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEvent e)
    {
        if (_layoutInvalid) UpdateLayout();
        StartEditing();
    }

    protected override bool HandlesMouseDown => true;

    /// <summary>
    /// The first click on an editable label enters edit mode and starts the blink animation. The
    /// caret and the anchor are set to the same index, so no selection exists until the pointer is
    /// dragged.
    /// </summary>
    protected override void OnMouseDown(MouseEvent e)
    {
        if (_layoutInvalid) UpdateLayout();

        if (!IsEditing && IsEditable)
        {
            IsEditing = true;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        // _x already includes alignment and scroll, so relX is measured from the first character.
        float relX = e.Location.X - _x;
        int pos = GetPositionFromX(relX);
        _cursorPosition = pos;
        _selectionStart = pos;
        isMouseDownForSelection = true;

        _showCursor = true;
        _lastBlinkTime = DateTime.Now;

        // Pointer capture lets OnMouseMove keep extending the selection while the button stays
        // down.
        CaptureMouse();
        e.Handled = true;
        MarkDirty();
    }

    protected override bool HandlesMouseMove => true;

    /// <summary>
    /// Dragging moves only the caret while the anchor stays at the press position, which forms the
    /// selection.
    /// </summary>
    protected override void OnMouseMove(MouseEvent e)
    {
        if (!isMouseDownForSelection) return;
        if (_layoutInvalid) UpdateLayout();

        float relX = e.Location.X - _x;
        int pos = GetPositionFromX(relX);
        _cursorPosition = pos;
        MarkDirty();
    }

    protected override bool HandlesMouseUp => true;

    protected override void OnMouseUp(MouseEvent e)
    {
        if (isMouseDownForSelection)
        {
            isMouseDownForSelection = false;
            // A press and release at the same index drops the anchor; ResetSelection also makes
            // the caret visible again.
            if (_selectionStart == _cursorPosition)
            {
                ResetSelection();
            }

            ReleaseMouse();
        }
    }

    protected override bool HandlesKeyDown => true;

    protected override void OnKeyDown(KeyEvent e)
    {
        KeyDown?.Invoke(this, e);
        if (e.Handled) return;

        if (!IsEditing) return;

        // The caret and anchor are clamped because Text may have changed through a binding or the
        // Text property since they were last set.
        _cursorPosition = Math.Clamp(_cursorPosition, 0, Text.Length);
        if (_selectionStart > Text.Length) _selectionStart = Text.Length;
        bool shift = e.Shift;

        switch (e.Key)
        {
            case ControlKey.Enter:
            case ControlKey.Escape:
                EndEditing();
                break;

            case ControlKey.Backspace:
                if (HasSelection())
                {
                    DeleteSelection();
                }
                else if (_cursorPosition > 0)
                {
                    // The character before the caret is removed first, then the caret steps back
                    // by one; for example, "abc" with the caret at 2 becomes "ac" with the caret
                    // at 1.
                    Text = Text.Remove(_cursorPosition - 1, 1);
                    _cursorPosition--;
                }

                ResetSelection();
                MarkDirty();
                break;

            case ControlKey.Delete:
                if (HasSelection())
                {
                    DeleteSelection();
                }
                else if (_cursorPosition < Text.Length)
                {
                    Text = Text.Remove(_cursorPosition, 1);
                }

                ResetSelection();
                MarkDirty();
                break;

            case ControlKey.ArrowLeft:
            case ControlKey.ArrowRight:
            case ControlKey.Home:
            case ControlKey.End:
                // With Shift, the existing anchor is kept, or the caret becomes the anchor, so the
                // move extends the selection; without Shift, the selection collapses first.
                if (shift)
                {
                    if (_selectionStart == -1) _selectionStart = _cursorPosition;
                }
                else
                {
                    ResetSelection();
                }

                switch (e.Key)
                {
                    case ControlKey.ArrowLeft:
                        if (_cursorPosition > 0) _cursorPosition--;
                        break;

                    case ControlKey.ArrowRight:
                        if (_cursorPosition < Text.Length) _cursorPosition++;
                        break;

                    case ControlKey.Home:
                        _cursorPosition = 0;
                        break;

                    case ControlKey.End:
                        _cursorPosition = Text.Length;
                        break;
                }

                MarkDirty();
                break;

            // Selects all by placing the anchor at 0 and the caret at the end.
            case ControlKey.A:
                _selectionStart = 0;
                _cursorPosition = Text.Length;
                MarkDirty();
                break;

            case ControlKey.C:
                if (HasSelection())
                {
                    // The selected range is normalised, so a selection made right to left copies
                    // the same text as one made left to right.
                    int start = Math.Min(_selectionStart, _cursorPosition);
                    int len = Math.Abs(_cursorPosition - _selectionStart);
                    TextCopy.ClipboardService.SetText(Text.Substring(start, len));
                }

                break;
            case ControlKey.V:

                var clipboardText = TextCopy.ClipboardService.GetText();
                // A null clipboard is treated as empty, which pastes nothing and leaves any
                // selection in place.
                if (clipboardText == null) clipboardText = string.Empty;
                if (!string.IsNullOrEmpty(clipboardText))
                {
                    if (HasSelection()) DeleteSelection();

                    // After DeleteSelection the caret sits at the old selection start, so pasted
                    // text replaces the selection.
                    Text = Text.Insert(_cursorPosition, clipboardText);
                    _cursorPosition += clipboardText.Length;
                    ResetSelection();
                    MarkDirty();
                }

                break;

            default:
                break;
        }
    }

    protected override bool HandlesTextInput => true;

    /// <summary>
    /// Typed text replaces any selection. For example, "hello" with 1..3 selected and input "X"
    /// becomes "hXlo" with the caret at 2.
    /// </summary>
    protected override void OnTextInput(string text)
    {
        if (!IsEditing) return;

        _cursorPosition = Math.Clamp(_cursorPosition, 0, Text.Length);
        if (_selectionStart > Text.Length) _selectionStart = Text.Length;
        if (HasSelection()) DeleteSelection();

        Text = Text.Insert(_cursorPosition, text);
        _cursorPosition += text.Length;
        ResetSelection();
        MarkDirty();
    }

    /// <summary>
    /// An anchor equal to the caret counts as no selection, which is what happens after a click
    /// without a drag.
    /// </summary>
    private bool HasSelection() => _selectionStart != -1 && _selectionStart != _cursorPosition;

    private void DeleteSelection()
    {
        int start = Math.Min(_selectionStart, _cursorPosition);
        int len = Math.Abs(_cursorPosition - _selectionStart);
        Text = Text.Remove(start, len);
        _cursorPosition = start;
        ResetSelection();
    }

    /// <summary>
    /// On the custom path, each glyph width plus the spacing is summed and the trailing spacing is
    /// removed; for example, widths 8, 9 and 10 with spacing 1 give 29.
    /// </summary>
    public float MeasureTextWidth(string text)
    {
        if (_useCustomSpacing)
        {
            var glyphs = _font.GetGlyphs(text);
            float[] widths = _font.GetGlyphWidths(glyphs);
            float width = 0;

            for (int i = 0; i < widths.Length; i++)
            {
                width += widths[i] + _extraSpacing;
            }

            return width - _extraSpacing;
        }

        // Otherwise FontFallback measures the text only when the font cannot render it.
        if (_font == null) return 0f;
        if (!FontFallback.RequiresFallback(_font, text.AsSpan()))
        {
            return _font.MeasureText(text);
        }

        return FontFallback.MeasureText(_font, text.AsSpan());
    }

    /// <summary>
    /// Besides dropping the anchor, this makes the caret visible immediately and restarts the blink
    /// timer while editing, so the caret shows right after each edit.
    /// </summary>
    private void ResetSelection()
    {
        _selectionStart = -1;
        if (IsEditing)
        {
            _showCursor = true;
            _lastBlinkTime = DateTime.Now;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }
    }

    public event EventHandler? EditingStarted;

    /// <summary>
    /// Always selects all text. EditingStarted is raised only when the label was not already
    /// editing.
    /// </summary>
    public void StartEditing()
    {
        if (!IsEditable) return;
        if (!IsEditing)
        {
            IsEditing = true;
            AnimationManager.Register(this);
            EditingStarted?.Invoke(this, EventArgs.Empty);
            NeedsAnimation?.Invoke();
        }

        _selectionStart = 0;
        _cursorPosition = Text.Length;

        _lastBlinkTime = DateTime.Now;
        _showCursor = true;

        MarkDirty();
    }

    public event EventHandler? EditingEnded;

    public void EndEditing()
    {
        if (!IsEditing) return;
        // Leaving edit mode happens before the write-back, so focus and selection are cleared even
        // if conversion fails.
        IsEditing = false;

        ResetSelection();

        if (_stringBinding != null)
        {
            _stringBinding.Text = Text;
        }

        if (_numericalBinding != null)
        {
            if (NumericalParser != null)
            {
                var parsedValue = NumericalParser(Text);
                if (parsedValue.HasValue && double.IsFinite(parsedValue.Value))
                {
                    _numericalBinding.CurrentValue = parsedValue.Value;
                }
            }
            else
            {
                // The default path parses a number and unit from the text. A unit of Meter is
                // replaced by DisplayUnit, and the value is converted into the binding's own unit
                // before it is stored.
                Data.Unit parsedUnit = default;
                double parsedNum = default;
                if (syrarix.Data.Units.GetValueFromTextString(Text, out parsedUnit, out parsedNum))
                {
                    if (parsedUnit == Data.Unit.Meter && DisplayUnit != null)
                    {
                        parsedUnit = DisplayUnit.Unit;
                    }

                    if (syrarix.Data.Units.ConvertUnit(
                            parsedNum,
                            parsedUnit,
                            _numericalBinding.Unit,
                            out double siValue))
                    {
                        _numericalBinding.CurrentValue = siValue;
                    }
                }
            }

            // Reformats from the binding's value, which also replaces any unparseable text with
            // the last valid value.
            UpdateNumericalText();
        }

        AnimationManager.Unregister(this);
        MarkDirty();
        EditingEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The desired size is the unscrolled text width plus padding, and each axis is capped at the
    /// available size.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        _metrics = _font.Metrics;
        _textWidth = MeasureTextWidth(DisplayText);
        _textHeight = -_metrics.Ascent + _metrics.Descent;
        DesiredSize = new SizeF(
            Math.Min(_textWidth + Padding.Left + Padding.Right, availableSize.Width),
            Math.Min(_textHeight + Padding.Top + Padding.Bottom, availableSize.Height)
        );
    }

    /// <summary>
    /// Only a size change invalidates the layout; every cached coordinate is relative to the
    /// label's own origin, so a pure move reuses it.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;

        if (Bounds.Size != finalRect.Size)
        {
            _layoutInvalid = true;
        }

        Bounds = finalRect;
    }

    /// <summary>
    /// The point is in local coordinates and the test is half-open: x equal to Bounds.Width misses.
    /// </summary>
    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible) return null;
        if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
            return null;

        if (!IsEditable) return null;

        return this;
    }

    /// <summary>
    /// Returns true to stay registered while the caret blinks, which happens only while editing
    /// without a selection, and toggles the caret once CursorBlinkInterval has elapsed.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        bool baseUpdate = base.UpdateAnimation(deltaTime);
        bool shouldAnimate = IsEditing && !HasSelection();
        bool needsRedraw = false;

        if (shouldAnimate)
        {
            if ((DateTime.Now - _lastBlinkTime).TotalMilliseconds >= CursorBlinkInterval)
            {
                _showCursor = !_showCursor;
                _lastBlinkTime = DateTime.Now;
                needsRedraw = true;
            }
        }

        if (needsRedraw)
        {
            IsDirty = false;
            MarkDirty();
        }

        return baseUpdate || shouldAnimate;
    }

    /// <summary>
    /// Centres the ascent-to-descent box; for example, height 30, ascent -15 and descent 5 give a
    /// text height of 20 and an offset of 5.
    /// </summary>
    internal static float GetVerticalTextOffset(SKFontMetrics metrics, float height)
    {
        float textHeight = -metrics.Ascent + metrics.Descent;
        return (height - textHeight) / 2f;
    }

    /// <summary>
    /// Recomputes the text width, alignment origin, scroll origin, baseline and clip from the
    /// current Bounds, Padding and font. On the custom path, the glyph blob is rebuilt only when
    /// _glyphsInvalid is set.
    /// </summary>
    private void UpdateLayout()
    {
        _metrics = _font.Metrics;
        _textHeight = -_metrics.Ascent + _metrics.Descent;
        _contentWidth = Bounds.Width - Padding.Left - Padding.Right;
        _contentHeight = Bounds.Height - Padding.Top - Padding.Bottom;

        string textToMeasure = DisplayText;

        if (_useCustomSpacing)
        {
            if (_glyphsInvalid)
            {
                _glyphs = _font.GetGlyphs(textToMeasure);
                float[] widths = _font.GetGlyphWidths(_glyphs);
                _positions = new SKPoint[_glyphs.Length];

                float x = 0f;
                for (int i = 0; i < _glyphs.Length; i++)
                {
                    _positions[i] = new SKPoint(x, 0);
                    x += widths[i] + _extraSpacing;
                }

                // The width excludes spacing after the last glyph, matching MeasureTextWidth.
                _textWidth = x - _extraSpacing;

                _textBlob?.Dispose();
                using (var builder = new SKTextBlobBuilder())
                {
                    var runBuffer = builder.AllocatePositionedRun(_font, _glyphs.Length);
                    var bufGlyphs = runBuffer.Glyphs;
                    var bufPositions = runBuffer.Positions;

                    _glyphs.CopyTo(bufGlyphs);
                    for (int i = 0; i < _positions.Length; i++)
                    {
                        bufPositions[i] = new SKPoint(_positions[i].X, _positions[i].Y);
                    }

                    _textBlob = builder.Build();
                }

                _glyphsInvalid = false;
            }
        }
        else
        {
            _needsFontFallback = FontFallback.RequiresFallback(_font, textToMeasure.AsSpan());
            _textWidth = _needsFontFallback
                ? FontFallback.MeasureText(_font, textToMeasure.AsSpan())
                : _font.MeasureText(textToMeasure.AsSpan());
        }

        // Text wider than the content area uses OverflowAlignment when one is set.
        TextAlignment renderedAlignment =
            _textWidth > _contentWidth
                ? OverflowAlignment ?? Alignment
                : Alignment;

        // For example, width 100, padding 4 on each side and text 60 give content 92: Left gives
        // 4, Right gives 36 and Center gives 20.
        _alignedX = renderedAlignment switch
        {
            TextAlignment.Left => Padding.Left,
            TextAlignment.Right => Bounds.Width - Padding.Right - _textWidth,
            _ => Padding.Left + (_contentWidth - _textWidth) / 2f,
        };

        _x = ScrolledX(textToMeasure);

        _verticalOffset = GetVerticalTextOffset(_metrics, _contentHeight);
        _textTop = Padding.Top + _verticalOffset;
        // Ascent is negative, so the baseline lies below the top of the text box by the ascent
        // magnitude.
        _y = _textTop - _metrics.Ascent;
        _highlightY = _textTop;

        // The clip covers the whole bounds, not only the padded content area.
        _clipRect = new SKRect(0, 0, Bounds.Width, Bounds.Height);
        _layoutInvalid = false;
    }

    /// <summary>
    /// _x is recomputed every frame because the caret can move without invalidating layout, and
    /// scrolling follows the caret.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        if (!Visible) return;
        if (_layoutInvalid) UpdateLayout();

        canvas.Save();
        canvas.ClipRect(_clipRect);
        var textToDraw = DisplayText;
        int textLen = textToDraw.Length;
        _x = ScrolledX(textToDraw);

        if (HasSelection())
        {
            // The indices are clamped to DisplayText length in case Text changed since the
            // selection was made.
            int start = Math.Clamp(Math.Min(_selectionStart, _cursorPosition), 0, textLen);
            int end = Math.Clamp(Math.Max(_selectionStart, _cursorPosition), 0, textLen);

            if (start < end)
            {
                float x;
                float width;

                if (_useCustomSpacing)
                {
                    // The highlight runs from the left edge of the first selected glyph to the
                    // left edge of the glyph after the selection, or to the text width at the end.
                    x = _x + (start > 0 && start < _positions.Length ? _positions[start].X : 0f);
                    width = (end < _positions.Length ? _positions[end].X : _textWidth) -
                            (start > 0 && start < _positions.Length ? _positions[start].X : 0f);
                }
                else if (_needsFontFallback)
                {
                    x = _x + FontFallback.MeasureText(_font, textToDraw.AsSpan(0, start));
                    width = FontFallback.MeasureText(_font, textToDraw.AsSpan(start, end - start));
                }
                else
                {
                    x = _x + _font.MeasureText(textToDraw.AsSpan(0, start));
                    width = _font.MeasureText(textToDraw.AsSpan(start, end - start));
                }

                canvas.DrawRect(x, _highlightY, width, _textHeight, _highlightPaint);
            }
        }


        if (_useCustomSpacing)
        {
            if (_textBlob != null) canvas.DrawText(_textBlob, _x, _y, _textPaint);
        }
        else if (_needsFontFallback)
        {
            FontFallback.DrawText(canvas, textToDraw.AsSpan(), _x, _y, _font, _textPaint);
        }
        else
        {
            canvas.DrawText(textToDraw, _x, _y, _font, _textPaint);
        }

        // The caret is drawn only while editing with no selection and during the visible half of
        // the blink.
        if (IsEditing && !HasSelection() && _showCursor)
        {
            int safeCursorPos = Math.Clamp(_cursorPosition, 0, textLen);
            float cursorOffset = CaretOffset(textToDraw, safeCursorPos);
            float cx = _x + cursorOffset;
            float cy1 = _highlightY;
            float cy2 = _highlightY + _textHeight;
            canvas.DrawLine(cx, cy1, cx, cy2, _cursorPaint);
        }

        canvas.Restore();
        IsDirty = false;
    }

    /// <summary>
    /// While editing text that overflows, scrolls so the caret stays inside the content area. For
    /// example, text width 200, content 100 and caret at 180 clamp a scroll of 0 into [80, 180],
    /// giving 80, so the caret appears at Padding.Left + 100.
    /// </summary>
    private float ScrolledX(string text)
    {
        if (!IsEditing || _contentWidth <= 0f || _textWidth <= _contentWidth)
        {
            _scrollX = 0f;
            return _alignedX;
        }

        float caretX = CaretOffset(text, Math.Clamp(_cursorPosition, 0, text.Length));
        _scrollX = Math.Clamp(_scrollX, caretX - _contentWidth, caretX);
        // The second clamp keeps the scroll from showing empty space past either end of the text.
        _scrollX = Math.Clamp(_scrollX, 0f, _textWidth - _contentWidth);
        return Padding.Left - _scrollX;
    }

    /// <summary>
    /// Returns the caret's x offset before character index. On the custom path, this is the right
    /// edge of the previous glyph, excluding spacing: positions 0, 10, 20 with glyph width 9 give
    /// 19 for index 2, and index 0 gives 0.
    /// </summary>
    private float CaretOffset(string text, int index)
    {
        if (_useCustomSpacing)
        {
            if (index <= 0 || index > _positions.Length) return 0f;
            return _positions[index - 1].X +
                   _font.GetGlyphWidths(new ReadOnlySpan<ushort>(_glyphs, index - 1, 1))[0];
        }

        if (!_needsFontFallback)
            return _font.MeasureText(text.AsSpan(0, index));

        return FontFallback.MeasureText(_font, text.AsSpan(0, index));
    }


    /// <summary>
    /// Detaches every event handler added by this label, including the static StyleManager ones,
    /// stops the animation, and releases the native Skia objects it created.
    /// </summary>
    public override void Dispose()
    {
        StyleManager.FontPresetChanged -= OnFontPresetChanged;
        StyleManager.ColorChanged -= OnColorChanged;
        if (_stringBinding != null) _stringBinding.PropertyChanged -= OnBindingPropertyChanged;
        if (_numericalBinding != null) _numericalBinding.PropertyChanged -= OnBindingPropertyChanged;
        _displayUnit.PropertyChanged -= OnDisplayUnitChanged;
        AnimationManager.Unregister(this);
        _highlightPaint?.Dispose();
        _textPaint?.Dispose();
        _font?.Dispose();
        _cursorPaint?.Dispose();
        _textBlob?.Dispose();
        base.Dispose();
        GC.SuppressFinalize(this);
    }
}
