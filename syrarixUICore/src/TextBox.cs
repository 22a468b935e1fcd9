/*
 * A multi-line editable text box drawn with SkiaSharp. The text is split at '\n' into paragraphs,
 * and each paragraph is word-wrapped into WrappedLine ranges that index into the text. The cursor,
 * the selection, hit testing, Up/Down moves, scrolling and drawing all work from that list of
 * lines. _wrapInvalid records when the list is stale: Measure rebuilds it whenever it runs with a
 * font, and the mouse handlers and Draw rebuild it only when flagged. Editing begins through
 * StartEditing or a mouse press and ends through EndEditing, Escape or loss of focus; key and text
 * input change nothing unless the box is editing and holds focus.
 */
using SkiaSharp;
using syrarix.UI.Core;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace syrarix.UI.Core
{
    public class TextBox : Control
    {
        /// <summary>
        /// When set, this color is used for the text, cursor and placeholder paints instead of the
        /// StyleManager color for Color. While it is set, OnColorChanged ignores changes to Color's
        /// key.
        /// </summary>
        private SKColor? _overrideTextColor;
        /// <summary>
        /// UpdateAnimation flips _showCursor once this many milliseconds have passed since
        /// _lastBlinkTime, so one full on/off cycle takes 900 ms.
        /// </summary>
        private const double CursorBlinkInterval = 450; // ms
        private ColorKey _color = ColorKey.Text;
        public event EventHandler TextChanged;
        /// <summary>
        /// Raised before the built-in key handling in OnKeyDown; a subscriber that sets Handled
        /// stops the box from editing for that key.
        /// </summary>
        public event EventHandler<KeyEvent> KeyDown;
        /// <summary>
        /// Raised as the last step of EndEditing, after the selection and animation registration
        /// have been cleared.
        /// </summary>
        public event EventHandler EditingEnded;
        private string _text = string.Empty;
        /// <summary>
        /// A null value is stored as an empty string, and an equal value returns without raising
        /// TextChanged. The cursor is not moved to the end; it is clamped into the new length
        /// before TextChanged fires, so listeners see valid positions. For example, a cursor at 10
        /// becomes 3 after Text = "abc".
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                string newValue = value ?? string.Empty;
                if (_text == newValue)
                    return;

                _text = newValue;
                ClampCursorAndSelection();
                RaiseTextChanged();
            }
        }

        /// <summary>
        /// Changing the key refreshes the paints through UpdatePaintColor. While OverrideTextColor
        /// has a value that color wins, so a change of key makes no visible difference until the
        /// override is cleared.
        /// </summary>
        public ColorKey Color
        {
            get => _color;
            set
            {
                if (_color != value)
                {
                    _color = value;
                    UpdatePaintColor();
                    MarkDirty();
                }
            }
        }
        /// <summary>
        /// Setting null makes the paints fall back to the StyleManager color for Color.
        /// </summary>
        public SKColor? OverrideTextColor
        {
            get => _overrideTextColor;
            set
            {
                if (_overrideTextColor != value)
                {
                    _overrideTextColor = value;
                    UpdatePaintColor();
                    MarkDirty();
                }
            }
        }

        private string _placeholder = string.Empty;
        /// <summary>
        /// Draw shows this only when the text is empty, and only if the box is not editing or
        /// ShowPlaceholderWhileEditing is true.
        /// </summary>
        public string Placeholder
        {
            get => _placeholder;
            set
            {
                if (_placeholder != value)
                {
                    _placeholder = value;
                    MarkDirty();
                }
            }
        }

        private LabelFont _fontType;
        /// <summary>
        /// A new font rebuilds the SKFont, the text paint, the cursor paint and the line height in
        /// UpdateFont, and marks the wrapping as stale because every width depends on the font.
        /// </summary>
        public LabelFont Font
        {
            get => _fontType;
            set
            {
                if (_fontType != value)
                {
                    _fontType = value;
                    UpdateFont();
                    _wrapInvalid = true;
                    MarkDirty();
                }
            }
        }

        private int _maxVisibleLines = 5;
        /// <summary>
        /// Maximum number of rendered lines to take into account for height calculations.
        /// Default is 5. Text vertical scrolling will be enabled if more lines are needed.
        /// </summary>
        public int MaxVisibleLines
        {
            get => _maxVisibleLines;
            set
            {
                // Measure derives the desired height from this value, so the setter asks for a new
                // layout. EnsureCursorVisible, OnMouseWheel and Draw also use it to size the
                // visible area.
                if (_maxVisibleLines != value)
                {
                    _maxVisibleLines = value;
                    MarkDirty();
                    NeedsLayout?.Invoke();
                }
            }
        }

        /// <summary>
        /// Estimates the line count from paragraph widths alone: each paragraph counts as
        /// ceil(width / usable width) lines, with at least one line. Word boundaries are not
        /// considered. Example: control width 200 with padding 10+10 gives w = 180; paragraphs 400
        /// px and empty give 3 + 1 = 4. The method returns 1 when the box is disposed, hidden, has
        /// no font, or has no text.
        /// </summary>
        public int EstimatePlainTextLineCountForWidth(float controlWidth)
        {
            if (_isDisposed || !Visible || _font is null)
                return 1;

            // The floor of 1 keeps the division below positive when the padding is as wide as the
            // control.
            float w = MathF.Max(1f, controlWidth - Padding.Left - Padding.Right);
            if (string.IsNullOrEmpty(_text))
                return 1;

            // CRLF and lone CR become '\n' so that each hard break starts exactly one paragraph.
            string normalized = _text.Replace("\r\n", "\n").Replace('\r', '\n');
            int sum = 0;
            foreach (string para in normalized.Split('\n'))
            {
                float pw = MeasureTextWidth(para.AsSpan());
                sum += Math.Max(1, (int)MathF.Ceiling(pw / w));
            }

            return Math.Max(1, sum);
        }

        public bool ShowPlaceholderWhileEditing { get; set; }
        /// <summary>
        /// When true, Draw moves the text block down to sit in the middle of the padded area, but
        /// only while it is scrolled to the top and shorter than that area.
        /// </summary>
        public bool CenterContentVertically { get; set; }

        private float _lineHeightMultiplier = 1.2f;
        /// <summary>
        /// Rows are spaced by (descent - ascent) times this multiplier. The setter only flags
        /// wrapping and layout; _lineHeight takes the new value in the next Measure or UpdateFont.
        /// Differences under 0.001 are treated as equal.
        /// </summary>
        public float LineHeightMultiplier
        {
            get => _lineHeightMultiplier;
            set
            {
                if (MathF.Abs(_lineHeightMultiplier - value) > 0.001f)
                {
                    _lineHeightMultiplier = value;
                    _wrapInvalid = true;
                    MarkDirty();
                    NeedsLayout?.Invoke();
                }
            }
        }

        private bool _isEditing;
        /// <summary>
        /// _isEditing is assigned before ResetSelection runs, so leaving edit mode finds IsEditing
        /// false there and does not register the blink animation again. Entering edit mode only
        /// calls SetFocus; the callers register the animation themselves.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            private set
            {
                if (_isEditing == value)
                    return;

                _isEditing = value;
                if (value)
                {
                    SetFocus();
                }
                else
                {
                    if (FocusedControl == this)
                        FocusedControl = null;
                    ResetSelection();
                    AnimationManager.Unregister(this);
                }
                MarkDirty();
            }
        }
        /// <summary>
        /// Selection anchor. -1 means there is no selection; otherwise the selection is the range
        /// between this index and _cursorPosition, in either order. _cursorPosition is an insertion
        /// point from 0 to Text.Length.
        /// </summary>
        private int _selectionStart = -1;

        public override bool CanFocus => true;
        /// <summary>
        /// Keyboard and text input, the blink and the drawn cursor all require this in addition to
        /// IsEditing.
        /// </summary>
        private bool HasInputFocus => FocusedControl == this;

        // Internal State
        private int _cursorPosition = 0;
        /// <summary>
        /// Blink state: _showCursor flips each CursorBlinkInterval, and resetting _lastBlinkTime
        /// keeps the cursor visible for a full interval after an action.
        /// </summary>
        private DateTime _lastBlinkTime;
        private bool _showCursor = true;
        /// <summary>
        /// Once set by Dispose, the style handlers, UpdateFont, UpdatePaintColor, Measure and Draw
        /// return early, because the paints and font have been disposed and set to null.
        /// </summary>
        private bool _isDisposed;

        // Graphics
        private SKTypeface _typeface;
        private SKFont _font;
        private SKPaint _textPaint;
        private SKPaint _cursorPaint;
        private SKPaint _highlightPaint;
        private SKPaint _placeholderPaint;
        private SKFontMetrics _metrics;
        private float _lineHeight;
        /// <summary>
        /// Vertical pixel distance scrolled. Draw subtracts it from each row's y and
        /// GetIndexFromPoint adds it back. It is kept at or above 0 by EnsureCursorVisible and the
        /// wheel clamp.
        /// </summary>
        private float _scrollOffset;
        /// <summary>
        /// True from a press inside the box until the release; only while it is set does
        /// OnMouseMove drag the cursor to extend the selection.
        /// </summary>
        private bool _isMouseDownForSelection = false;

        /// <summary>
        /// The highlight and placeholder paints are created once here. The font and the text and
        /// cursor paints come from UpdateFont, which replaces them whenever the font changes. The
        /// static StyleManager subscriptions are removed again in Dispose.
        /// </summary>
        public TextBox()
        {
            _highlightPaint = new SKPaint
            {
                Color = StyleManager.GetColor(ColorKey.SelectionHighlight),
                Style = SKPaintStyle.Fill
            };
            _placeholderPaint = new SKPaint
            {
                Color = StyleManager.GetColor(ColorKey.Text).WithAlpha(100),
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            StyleManager.FontPresetChanged += OnFontPresetChanged;
            StyleManager.ColorChanged += OnColorChanged;

            UpdateFont();
        }
        // Wrapping Logic
        private struct WrappedLine
        {
            public int StartIndex; // Absolute index in _text
            public int Length;     // Number of characters
            public float Width;    // Calculated width of the line content
        }
        /// <summary>
        /// Lines in increasing StartIndex order. Together they cover the text except the '\n'
        /// separators, and an empty paragraph becomes a zero-length line. The list is empty when
        /// the text is empty.
        /// </summary>
        private List<WrappedLine> _lines = new List<WrappedLine>();
        /// <summary>
        /// -1 means not yet known. GetOrComputeDesiredX fills it in, and horizontal moves, edits
        /// and clicks reset it.
        /// </summary>
        private float _desiredCursorX = -1f; // Remembered X for Up/Down
        /// <summary>
        /// Set by changes to the text, font, line height or arranged width, and cleared only when
        /// ProcessWrapping finishes with a font.
        /// </summary>
        private bool _wrapInvalid = true;

        /// <summary>
        /// Only a change to this box's own font preset matters. The handler rebuilds the font and
        /// asks for a new layout because the line height may have changed.
        /// </summary>
        private void OnFontPresetChanged(LabelFont changedFont)
        {
            if (_isDisposed)
                return;

            if (changedFont == Font)
            {
                UpdateFont();
                _wrapInvalid = true;
                MarkDirty();
                NeedsLayout?.Invoke();
            }
        }

        /// <summary>
        /// The two checks are independent, so both apply if Color is ColorKey.SelectionHighlight.
        /// </summary>
        private void OnColorChanged(ColorKey changedKey)
        {
            if (_isDisposed)
                return;

            if (!_overrideTextColor.HasValue && changedKey == Color)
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

        /// <summary>
        /// Recolors the existing paints without recreating them. The placeholder keeps the same
        /// alpha of 100 that the constructor gives it.
        /// </summary>
        private void UpdatePaintColor()
        {
            if (_isDisposed)
                return;

            var textColor = _overrideTextColor ?? StyleManager.GetColor(Color);
            if (_textPaint != null) _textPaint.Color = textColor;
            if (_cursorPaint != null) _cursorPaint.Color = textColor;
            if (_placeholderPaint != null) _placeholderPaint.Color = textColor.WithAlpha(100);
        }

        /// <summary>
        /// Only the text paint, font and cursor paint are disposed and rebuilt. The highlight and
        /// placeholder paints survive, so the placeholder color is not refreshed here. The typeface
        /// comes from StyleManager and is not disposed here.
        /// </summary>
        private void UpdateFont()
        {
            if (_isDisposed)
                return;

            _textPaint?.Dispose();
            _font?.Dispose();
            _cursorPaint?.Dispose();

            var preset = StyleManager.GetPreset(Font);
            var textColor = _overrideTextColor ?? StyleManager.GetColor(Color);
            _typeface = StyleManager.GetTypeface(Font, preset.Style);
            _font = new SKFont(_typeface, preset.Size)
            {
                Subpixel = true,
                Hinting = SKFontHinting.Full,
                Edging = SKFontEdging.SubpixelAntialias
            };

            _textPaint = new SKPaint
            {
                Color = textColor,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            _cursorPaint = new SKPaint
            {
                Color = textColor,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.2f
            };

            _metrics = _font.Metrics;
            // Ascent is negative in Skia metrics, so this adds the two magnitudes. Example: ascent
            // -10, descent 3 and multiplier 1.2 give 15.6 px per row.
            _lineHeight = (-_metrics.Ascent + _metrics.Descent) * _lineHeightMultiplier;
            _wrapInvalid = true;
        }

        /// <summary>
        /// Losing focus ends editing first, which raises EditingEnded, and then runs the base
        /// handling.
        /// </summary>
        protected override void OnLostFocus()
        {
            if (IsEditing)
                EndEditing();

            base.OnLostFocus();
        }

        /// <summary>
        /// Spans that FontFallback reports as needing fallback are measured through FontFallback;
        /// the rest use the primary font. Wrapping, hit testing and cursor placement all measure
        /// through here so that their widths agree.
        /// </summary>
        private float MeasureTextWidth(ReadOnlySpan<char> text) =>
            FontFallback.RequiresFallback(_font, text)
                ? FontFallback.MeasureText(_font, text)
                : _font.MeasureText(text, null);

        /// <summary>
        /// Makes the same fallback choice as MeasureTextWidth, so the drawn glyphs match the
        /// measured widths.
        /// </summary>
        private void DrawTextLine(SKCanvas canvas, string text, float x, float y, SKPaint paint)
        {
            if (FontFallback.RequiresFallback(_font, text.AsSpan()))
            {
                FontFallback.DrawText(canvas, text.AsSpan(), x, y, _font, paint);
                return;
            }

            canvas.DrawText(text, x, y, _font, paint);
        }

        /// <summary>
        /// Rebuilds _lines for the given content width. Without a font it returns leaving
        /// _wrapInvalid set, so a later call tries again. Unlike
        /// EstimatePlainTextLineCountForWidth, only '\n' splits paragraphs here.
        /// </summary>
        private void ProcessWrapping(float maxWidth)
        {
            _lines.Clear();
            if (_font == null) return;
            if (string.IsNullOrEmpty(_text)) 
            {
                _wrapInvalid = false;
                return;
            }

            // Split by \n first to respect manual breaks
            string[] paragraphs = _text.Split('\n');
            // Absolute start of the current paragraph. For "ab\n\ncd" the paragraphs start at 0, 3
            // (empty) and 4.
            int currentTotalOffset = 0;

            foreach (var para in paragraphs)
            {
                if (string.IsNullOrEmpty(para))
                {
                    _lines.Add(new WrappedLine { StartIndex = currentTotalOffset, Length = 0, Width = 0 });
                }
                else
                {
                    WrapParagraph(para, currentTotalOffset, maxWidth);
                }
                // +1 for the \n char
                currentTotalOffset += para.Length + 1;
            }
            _wrapInvalid = false;
        }

        /// <summary>
        /// With no positive width the whole paragraph becomes one line. Otherwise the method runs
        /// two passes: it breaks the paragraph into whitespace runs and word tokens, then fills
        /// lines greedily. The tokens keep paragraph-relative offsets, which FlushLine turns into
        /// absolute indexes.
        /// </summary>
        private void WrapParagraph(string para, int startIndex, float maxWidth)
        {
            if (maxWidth <= 0)
            {
                _lines.Add(new WrappedLine
                {
                    StartIndex = startIndex,
                    Length = para.Length,
                    Width = MeasureTextWidth(para.AsSpan())
                });
                return;
            }

            // Tokenize into words and whitespace sequences.
            // Words containing break opportunities are split via LineBreaking.GetWrapSegments.
            var tokens = new List<(int start, int length, float width, bool isSpace)>();
            int pos = 0;

            while (pos < para.Length)
            {
                int tStart = pos;
                bool isSpace = char.IsWhiteSpace(para[pos]);

                // A run of consecutive whitespace becomes a single token, so it breaks or joins a
                // line as a whole.
                if (isSpace)
                {
                    while (pos < para.Length && char.IsWhiteSpace(para[pos])) pos++;
                    float wWidth = MeasureTextWidth(para.AsSpan(tStart, pos - tStart));
                    tokens.Add((tStart, pos - tStart, wWidth, true));
                }
                else
                {
                    while (pos < para.Length && !char.IsWhiteSpace(para[pos])) pos++;
                    ReadOnlySpan<char> wordText = para.AsSpan(tStart, pos - tStart);

                    // Words that LineBreaking says can break inside are split into LineBreaking's
                    // segments. Each segment is measured and wrapped as its own token, which lets
                    // long words with such points break across lines.
                    if (LineBreaking.ContainsBreakAnywhere(wordText))
                    {
                        foreach (var (segStart, segLength) in LineBreaking.GetWrapSegments(para, tStart, pos - tStart))
                        {
                            float segW = MeasureTextWidth(para.AsSpan(segStart, segLength));
                            tokens.Add((segStart, segLength, segW, isSpace: false));
                        }
                    }
                    else
                    {
                        tokens.Add((tStart, pos - tStart, MeasureTextWidth(wordText), false));
                    }
                }
            }

            int currLineStart = 0;
            int currLineLen = 0;
            float currLineWidth = 0;

            for (int i = 0; i < tokens.Count; i++)
            {
                var tok = tokens[i];

                // A line always takes its first token, even when that token is wider than
                // maxWidth, so an over-wide word sits on a line of its own instead of blocking
                // progress.
                if (currLineLen == 0)
                {
                    currLineStart = tok.start;
                    currLineLen = tok.length;
                    currLineWidth = tok.width;
                    continue;
                }

                // Widths are summed token by token, so the width stored for the line is the sum of
                // its token widths.
                if (currLineWidth + tok.width <= maxWidth)
                {
                    currLineLen += tok.length;
                    currLineWidth += tok.width;
                }
                else
                {
                    // Whitespace that overflows is added to the current line's characters but not
                    // its width, and the line is flushed. The next line then starts at a word, and
                    // the line ranges stay contiguous. An overflowing word flushes the line and
                    // starts a new one with itself.
                    if (tok.isSpace)
                    {
                        currLineLen += tok.length;
                        FlushLine(startIndex, currLineStart, currLineLen, currLineWidth);
                        currLineLen = 0;
                        currLineWidth = 0;
                    }
                    else
                    {
                        FlushLine(startIndex, currLineStart, currLineLen, currLineWidth);
                        currLineStart = tok.start;
                        currLineLen = tok.length;
                        currLineWidth = tok.width;
                    }
                }
            }

            // Flushes the last open line. After a whitespace flush nothing is left open, so no
            // extra line is added.
            if (currLineLen > 0 || tokens.Count == 0)
            {
                FlushLine(startIndex, currLineStart, currLineLen, currLineWidth);
            }
        }

        /// <summary>
        /// Converts the paragraph-relative start into an absolute index into _text.
        /// </summary>
        private void FlushLine(int paraStart, int lineStartOffset, int lineCharCount, float lineWidth)
        {
            _lines.Add(new WrappedLine
            {
                StartIndex = paraStart + lineStartOffset,
                Length = lineCharCount,
                Width = lineWidth
            });
        }

        /// <summary>
        /// Scans the lines in order. It returns the first line whose end is past charIndex, or the
        /// last line, or the line just before a gap, which is the position of a '\n'. For "ab\ncd"
        /// with lines (0,2),(3,2): index 2 gives (0,2) and index 3 gives (1,0). At a soft-wrap
        /// boundary such as index 6 of lines (0,6),(6,5), the result is the start of the next line.
        /// </summary>
        private (int line, int col) GetLineAndColumn(int charIndex)
        {
            if (_lines.Count == 0) return (0, 0);

            for (int i = 0; i < _lines.Count; i++)
            {
                var l = _lines[i];
                int relEnd = l.StartIndex + l.Length;
                if (charIndex < relEnd || i == _lines.Count - 1 || _lines[i + 1].StartIndex > charIndex)
                {
                    return (i, charIndex - l.StartIndex);
                }
            }
            return (_lines.Count - 1, _lines[_lines.Count - 1].Length);
        }

        /// <summary>
        /// Maps a line and column back to an index. Both are clamped first, so out-of-range moves
        /// land on the nearest valid position.
        /// </summary>
        private int GetCharIndex(int line, int col)
        {
            if (_lines.Count == 0) return 0;
            line = Math.Clamp(line, 0, _lines.Count - 1);
            var l = _lines[line];
            col = Math.Clamp(col, 0, l.Length);
            return l.StartIndex + col;
        }

        /// <summary>
        /// X is the padding plus the measured width of the line's first col characters. There is no
        /// horizontal scroll term.
        /// </summary>
        private float GetCursorX(int line, int col)
        {
            if (_lines.Count == 0 || _font == null) return Padding.Left;
            line = Math.Clamp(line, 0, _lines.Count - 1);
            var l = _lines[line];
            col = Math.Clamp(col, 0, l.Length);

            if (col == 0) return Padding.Left;

            ReadOnlySpan<char> sub = _text.AsSpan(l.StartIndex, col);
            return Padding.Left + MeasureTextWidth(sub);
        }

        // Returns the column in the line closest to the PIXEL X
        private int GetColFromX(int line, float x)
        {
            // The binary search finds the longest prefix whose width fits localX. Then, if the
            // click lies more than half of the next character's width beyond that prefix, the
            // column rounds up.
            if (_lines.Count == 0 || _font == null) return 0;
            line = Math.Clamp(line, 0, _lines.Count - 1);
            var l = _lines[line];
            if (l.Length == 0) return 0;

            float localX = x - Padding.Left;
            if (localX <= 0) return 0;

            int max = l.Length;

            // Binary search on substring width
            int low = 0, high = max;
            while (low < high)
            {
                // The +1 rounds mid up, so when high = low + 1 the loop still makes progress and
                // stops. Example with 10 px characters and localX 27: low ends at 2, the half
                // width is 5, and 27 - 20 = 7 > 5 gives column 3.
                int mid = (low + high + 1) / 2;
                float w = MeasureTextWidth(_text.AsSpan(l.StartIndex, mid));
                if (w <= localX)
                    low = mid;
                else
                    high = mid - 1;
            }

            // Check which side is closer
            if (low < l.Length)
            {
                float lowWidth = MeasureTextWidth(_text.AsSpan(l.StartIndex, low));
                float halfCharWidth = (MeasureTextWidth(_text.AsSpan(l.StartIndex, low + 1)) - lowWidth) / 2;
                if (localX - lowWidth > halfCharWidth)
                    return low + 1;
            }

            return low;
        }

        private int GetIndexFromPoint(PointF localPos)
        {
            if (_lines.Count == 0) return 0;

            float totalY = localPos.Y - Padding.Top + _scrollOffset;
            int line = (int)(totalY / _lineHeight);
            line = Math.Clamp(line, 0, _lines.Count - 1);

            int col = GetColFromX(line, localPos.X);
            return GetCharIndex(line, col);
        }

        /// <summary>
        /// Scrolls as little as possible so that the cursor's row lies inside a window of min(line
        /// count, MaxVisibleLines) rows.
        /// </summary>
        private void EnsureCursorVisible()
        {
            if (_lines.Count == 0)
            {
                _scrollOffset = 0;
                return;
            }

            // Calculate ideal scroll based on cursor line
            var (cLine, _) = GetLineAndColumn(_cursorPosition);
            float cursorTop = cLine * _lineHeight;
            float cursorBottom = cursorTop + _lineHeight;

            float viewHeight = Math.Min(_lines.Count, _maxVisibleLines) * _lineHeight;

            if (cursorTop < _scrollOffset)
            {
                _scrollOffset = cursorTop;
            }
            else if (cursorBottom > _scrollOffset + viewHeight)
            {
                _scrollOffset = cursorBottom - viewHeight;
            }
        }

        // --- Logic ---
        public void StartEditing(bool selectAll = true)
        {
            // The animation is registered only when editing starts. Every call still moves the
            // cursor to the end of the text and, when selectAll is true, sets the anchor at 0 so
            // the whole text is selected.
            if (!IsEditing)
            {
                IsEditing = true;
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }

            // Move cursor to the end of text (not at 0)
            _cursorPosition = Text.Length;

            // Optionally select all text
            _selectionStart = selectAll ? 0 : -1;
            _lastBlinkTime = DateTime.Now;
            _showCursor = true; // To cursor show immediately
            _desiredCursorX = -1; // Reset desired X to recalculate on first Up/Down arrow

            EnsureCursorVisible();
            MarkDirty();
        }
        /// <summary>
        /// The IsEditing setter already clears the selection and unregisters; EditingEnded is
        /// raised last, once the state has settled.
        /// </summary>
        public void EndEditing()
        {
            if (!IsEditing) return;
            IsEditing = false;
            // IsEditing setter already handles focus resignation.

            ResetSelection();
            AnimationManager.Unregister(this);
            MarkDirty();
            EditingEnded?.Invoke(this, EventArgs.Empty);
        }

        // --- Selection and Clipboard Helpers ---

        private bool HasSelection()
        {
            // An anchor equal to the cursor counts as no selection, so an empty range draws no
            // highlight and the cursor still blinks.
            return _selectionStart != -1 && _selectionStart != _cursorPosition;
        }

        /// <summary>
        /// Keeps both positions inside the current text, because Text can be replaced or shortened
        /// from outside between input events.
        /// </summary>
        private void ClampCursorAndSelection()
        {
            int length = Text.Length;
            _cursorPosition = Math.Clamp(_cursorPosition, 0, length);

            if (_selectionStart != -1)
                _selectionStart = Math.Clamp(_selectionStart, 0, length);
        }

        /// <summary>
        /// Removes the range from the smaller to the larger end and leaves the cursor at its start.
        /// Example: anchor 5 and cursor 2 remove three characters at index 2, and the cursor ends
        /// at 2.
        /// </summary>
        private void DeleteSelection()
        {
            ClampCursorAndSelection();
            if (!HasSelection()) return;
            int start = Math.Min(_selectionStart, _cursorPosition);
            int length = Math.Abs(_cursorPosition - _selectionStart);
            SetTextFromEdit(Text.Remove(start, length), start);
            ResetSelection(); // Resets _selectionStart = -1, sets cursor at start
        }

        /// <summary>
        /// Writes _text directly, skipping the Text setter's equality check, so every edit raises
        /// TextChanged. The selection is cleared and the cursor clamped to the new length.
        /// </summary>
        private void SetTextFromEdit(string value, int cursorPosition)
        {
            _text = value ?? string.Empty;
            _cursorPosition = Math.Clamp(cursorPosition, 0, _text.Length);
            _selectionStart = -1;
            RaiseTextChanged();
        }

        /// <summary>
        /// The wrapping is marked stale before subscribers run, so anything they measure or draw
        /// uses rebuilt lines.
        /// </summary>
        private void RaiseTextChanged()
        {
            _wrapInvalid = true;
            MarkDirty();
            TextChanged?.Invoke(this, EventArgs.Empty);
            NeedsLayout?.Invoke();
        }

        /// <summary>
        /// While editing, this also restarts the blink so the cursor shows at once after the
        /// action, and it registers the box with AnimationManager again to keep blinking.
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

        private void ResetDesiredX()
        {
            _desiredCursorX = -1;
        }

        /// <summary>
        /// The first Up or Down in a series computes this X, and later ones reuse it. Moving
        /// through a short line therefore returns to the original column on a longer line below.
        /// </summary>
        private float GetOrComputeDesiredX()
        {
            if (_desiredCursorX < 0)
            {
                var (line, col) = GetLineAndColumn(_cursorPosition);
                _desiredCursorX = GetCursorX(line, col);
            }
            return _desiredCursorX;
        }


        protected override bool HandlesMouseDown => true;
        protected override bool HandlesMouseMove => true;
        protected override bool HandlesMouseUp => true;
        protected override bool HandlesMouseWheel => true;
        protected override bool HandlesKeyDown => true;
        protected override bool HandlesTextInput => true;

        /// <summary>
        /// The lines are rewrapped with the current bounds before the hit test so the index matches
        /// what is shown. A press puts both the anchor and the cursor at the hit index, and
        /// CaptureMouse pairs with ReleaseMouse in OnMouseUp.
        /// </summary>
        protected override void OnMouseDown(MouseEvent e)
        {
            // Ensure wrapping is up to date for hit test
            if (_wrapInvalid) ProcessWrapping(Bounds.Width - Padding.Left - Padding.Right);

            if (!IsEditing)
            {
                IsEditing = true;
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }
            // "e.Location" is already local to this control (relative to bounds.Location).
            // GetIndexFromPoint expects local coordinates, so pass e directly
            int index = GetIndexFromPoint(e.Location);
            _cursorPosition = index;
            _selectionStart = index;
            _isMouseDownForSelection = true;
            _showCursor = true;
            _lastBlinkTime = DateTime.Now;
            ResetDesiredX();
            CaptureMouse();
            e.Handled = true;
            MarkDirty();
        }

        /// <summary>
        /// Only the cursor follows the pointer while the anchor stays put, which makes the drag a
        /// selection; the box scrolls as the cursor leaves the visible rows.
        /// </summary>
        protected override void OnMouseMove(MouseEvent e)
        {
            if (!_isMouseDownForSelection) return;
            // Ensure wrapping is up to date for hit test
            if (_wrapInvalid) ProcessWrapping(Bounds.Width - Padding.Left - Padding.Right);
            _cursorPosition = GetIndexFromPoint(e.Location);
            EnsureCursorVisible();
            MarkDirty();
        }
        /// <summary>
        /// A release at the press position leaves anchor and cursor equal, so the anchor is cleared
        /// and the click becomes a plain cursor placement.
        /// </summary>
        protected override void OnMouseUp(MouseEvent e)
        {
            if (_isMouseDownForSelection)
            {
                _isMouseDownForSelection = false;
                if (_selectionStart == _cursorPosition) ResetSelection();
                ReleaseMouse();
            }
        }
        /// <summary>
        /// Nothing scrolls unless the lines exceed the visible window. One unit of Delta moves one
        /// row, and the offset is clamped to [0, total - view]. Example: 10 rows of 20 with 5
        /// visible allow 0 to 100. The current _lines are used without rewrapping.
        /// </summary>
        protected override void OnMouseWheel(MouseEvent e)
        {
            // Vertical scroll support
            float totalHeight = _lines.Count * _lineHeight;
            float viewHeight = Math.Min(_lines.Count, _maxVisibleLines) * _lineHeight;
            if (totalHeight <= viewHeight) return;

            _scrollOffset -= e.Delta * _lineHeight;
            _scrollOffset = Math.Clamp(_scrollOffset, 0, totalHeight - viewHeight);
            e.Handled = true;
            MarkDirty();
        }

        /// <summary>
        /// Subscribers may handle the key themselves or change Text, so built-in handling comes
        /// after them and clamps the positions first.
        /// </summary>
        protected override void OnKeyDown(KeyEvent e)
        {
            // Notify external subscribers first; they may intercept
            KeyDown?.Invoke(this, e);
            if (e.Handled) return;

            // Handle editing keys only when editing has started and focus is actually owned.
            if (!IsEditing || !HasInputFocus) return;
            ClampCursorAndSelection();

            bool shift = e.Shift;
            bool ctrl = e.Control;
            switch (e.Key)
            {
                // Typing Enter replaces any selection and then inserts '\n' at the cursor, which
                // DeleteSelection has moved to the start of the removed range.
                case ControlKey.Enter:
                    if (HasSelection())
                        DeleteSelection();

                    SetTextFromEdit(Text.Insert(_cursorPosition, "\n"), _cursorPosition + 1);
                    ResetSelection();
                    ResetDesiredX();
                    EnsureCursorVisible();
                    MarkDirty();
                    return;
                case ControlKey.Escape:
                    EndEditing();
                    return;
                // With no selection and the cursor at 0 nothing is removed, but the selection and
                // desired X are still reset.
                case ControlKey.Backspace:
                    if (HasSelection())
                    {
                        DeleteSelection();
                    }
                    else if (_cursorPosition > 0)
                    {
                        SetTextFromEdit(Text.Remove(_cursorPosition - 1, 1), _cursorPosition - 1);
                    }
                    ResetSelection();
                    ResetDesiredX();
                    EnsureCursorVisible();
                    MarkDirty();
                    return;
                case ControlKey.Delete:
                    if (HasSelection())
                    {
                        DeleteSelection();
                    }
                    else if (_cursorPosition < Text.Length)
                    {
                        SetTextFromEdit(Text.Remove(_cursorPosition, 1), _cursorPosition);
                    }
                    ResetSelection();
                    ResetDesiredX();
                    EnsureCursorVisible();
                    MarkDirty();
                    return;
                // With Shift, the anchor is set only by the first move, so later moves extend the
                // same selection. Without Shift, an existing selection collapses to its left end
                // and the cursor does not move further.
                case ControlKey.ArrowLeft:
                    if (shift)
                    {
                        if (_selectionStart == -1) _selectionStart = _cursorPosition;
                    }
                    else
                    {
                        if (HasSelection())
                        {
                            _cursorPosition = Math.Min(_selectionStart, _cursorPosition);
                            ResetSelection();
                            ResetDesiredX();
                            EnsureCursorVisible();
                            MarkDirty();
                            return;
                        }
                        else
                        {
                            ResetSelection();
                        }
                    }

                    // Ctrl moves by word using FindPreviousWordBoundary; otherwise the cursor
                    // steps one character, stopping at 0.
                    _cursorPosition = ctrl
                        ? FindPreviousWordBoundary(_cursorPosition)
                        : Math.Max(0, _cursorPosition - 1);
                    ResetDesiredX();
                    EnsureCursorVisible();
                    MarkDirty();
                    return;
                case ControlKey.ArrowRight:
                    if (shift)
                    {
                        if (_selectionStart == -1) _selectionStart = _cursorPosition;
                    }
                    else
                    {
                        if (HasSelection())
                        {
                            _cursorPosition = Math.Max(_selectionStart, _cursorPosition);
                            ResetSelection();
                            ResetDesiredX();
                            EnsureCursorVisible();
                            MarkDirty();
                            return;
                        }
                        else
                        {
                            ResetSelection();
                        }
                    }

                    _cursorPosition = ctrl
                        ? FindNextWordBoundary(_cursorPosition)
                        : Math.Min(Text.Length, _cursorPosition + 1);
                    ResetDesiredX();
                    EnsureCursorVisible();
                    MarkDirty();
                    return;
                // On the first line the cursor stays where it is. The desired X is kept rather
                // than reset, so repeated presses hold the same column.
                case ControlKey.ArrowUp:
                    if (shift)
                    {
                        if (_selectionStart == -1) _selectionStart = _cursorPosition;
                    }
                    else
                    {
                        ResetSelection();
                    }

                    var (ul, _) = GetLineAndColumn(_cursorPosition);
                    if (ul > 0)
                    {
                        float currentDesiredX = GetOrComputeDesiredX();
                        int newCol = GetColFromX(ul - 1, currentDesiredX);
                        _cursorPosition = GetCharIndex(ul - 1, newCol);
                    }
                    EnsureCursorVisible();
                    MarkDirty();
                    return;
                case ControlKey.ArrowDown:
                    {
                        if (shift)
                        {
                            if (_selectionStart == -1) _selectionStart = _cursorPosition;
                        }
                        else
                        {
                            ResetSelection();
                        }

                        var (dl, _) = GetLineAndColumn(_cursorPosition);
                        if (dl < _lines.Count - 1)
                        {
                            float currentDesiredX = GetOrComputeDesiredX();
                            int newCol = GetColFromX(dl + 1, currentDesiredX);
                            _cursorPosition = GetCharIndex(dl + 1, newCol);
                        }
                        EnsureCursorVisible();
                        MarkDirty();
                        return;
                    }
                case ControlKey.Home:
                    {
                        if (shift)
                        {
                            if (_selectionStart == -1) _selectionStart = _cursorPosition;
                        }
                        else
                        {
                            ResetSelection();
                        }

                        var (hl, _) = GetLineAndColumn(_cursorPosition);
                        _cursorPosition = _lines.Count > 0 ? _lines[hl].StartIndex : 0;
                        ResetDesiredX();
                        EnsureCursorVisible();
                        MarkDirty();
                        return;
                    }
                // End moves to the end of the current wrapped line's character range, which
                // includes any trailing whitespace the wrap attached to it.
                case ControlKey.End:
                    {

                        if (shift)
                        {
                            if (_selectionStart == -1) _selectionStart = _cursorPosition;
                        }
                        else
                        {
                            ResetSelection();
                        }

                        var (el, _) = GetLineAndColumn(_cursorPosition);
                        if (_lines.Count > 0)
                        {
                            var line = _lines[el];
                            _cursorPosition = line.StartIndex + line.Length;
                        }
                        else
                        {
                            _cursorPosition = Text.Length;
                        }
                        ResetDesiredX();
                        EnsureCursorVisible();
                        MarkDirty();
                        return;
                    }

                // The anchor goes to 0 and the cursor to the end, which selects all text; this
                // case does not scroll the cursor into view.
                case ControlKey.A:
                    // Select All
                    _selectionStart = 0;
                    _cursorPosition = Text.Length;
                    ResetDesiredX();
                    MarkDirty();
                    return;
                // Copies the selected substring to the system clipboard through TextCopy and
                // leaves the selection and text unchanged.
                case ControlKey.C:
                    // Copy
                    if (HasSelection())
                    {
                        int start = Math.Min(_selectionStart, _cursorPosition);
                        int length = Math.Abs(_cursorPosition - _selectionStart);
                        var textToCopy = Text.Substring(start, length);
                        TextCopy.ClipboardService.SetText(textToCopy);
                    }
                    return;
                // Nothing happens when the clipboard is empty. Otherwise the pasted text replaces
                // the selection and the cursor lands after it; pasting "xy" at 1 leaves the cursor
                // at 3.
                case ControlKey.V:
                    // Paste
                    var pasteText = TextCopy.ClipboardService.GetText();
                    if (!string.IsNullOrEmpty(pasteText))
                    {
                        if (HasSelection())
                            DeleteSelection();
                        // Multi-line paste support: just insert raw string (newlines handled by soft wrap)
                        SetTextFromEdit(Text.Insert(_cursorPosition, pasteText), _cursorPosition + pasteText.Length);
                        ResetSelection();
                        ResetDesiredX();
                        EnsureCursorVisible();
                        MarkDirty();
                    }
                    return;
                case ControlKey.Tab:
                    // We could support tab characters, but for single-line inputs (Renaming), usually we want the EndEditing behavior.
                    return;
            }
        }

        /// <summary>
        /// The positions are clamped again after DeleteSelection because the text is now shorter.
        /// Example: "abc" with the cursor at 1 and input "xy" gives "axybc" with the cursor at 3.
        /// </summary>
        protected override void OnTextInput(string text)
        {
            if (!IsEditing || !HasInputFocus) return;
            ClampCursorAndSelection();

            if (HasSelection())
                DeleteSelection();

            ClampCursorAndSelection();
            SetTextFromEdit(Text.Insert(_cursorPosition, text), _cursorPosition + text.Length);

            ResetSelection();
            ResetDesiredX();
            EnsureCursorVisible();
            MarkDirty();
        }

        /// <summary>
        /// Skips whitespace to the left, then a whole run of word characters or a whole run of
        /// symbols. Example: "foo bar" from 7 returns 4, and "a!?" from 3 returns 1.
        /// </summary>
        private int FindPreviousWordBoundary(int position)
        {
            int i = Math.Clamp(position, 0, Text.Length);
            if (i == 0) return 0;

            // Slutna whitespace till vänster
            while (i > 0 && char.IsWhiteSpace(Text[i - 1]))
                i--;

            if (i <= 0) return 0;

            if (IsWordCharacter(Text[i - 1]))
            {
                while (i > 0 && IsWordCharacter(Text[i - 1]))
                    i--;
                return i;
            }

            // Symbolgrupp (t.ex. "!?!?") som word-boundary
            while (i > 0 && !char.IsWhiteSpace(Text[i - 1]) && !IsWordCharacter(Text[i - 1]))
                i--;

            return i;
        }

        /// <summary>
        /// Skips the run under the cursor, either word characters or symbols, and then the
        /// whitespace after it, so the cursor stops at the start of the next word. Example: "foo
        /// bar" from 0 returns 4. Starting on whitespace skips only that whitespace.
        /// </summary>
        private int FindNextWordBoundary(int position)
        {
            int i = Math.Clamp(position, 0, Text.Length);
            if (i >= Text.Length) return Text.Length;

            // Om vi står i whitespace: hoppa förbi whitespace
            if (char.IsWhiteSpace(Text[i]))
            {
                while (i < Text.Length && char.IsWhiteSpace(Text[i]))
                    i++;
                return i;
            }

            // Om nuvarande är ordtecken: hoppa över hela ordet
            if (IsWordCharacter(Text[i]))
            {
                while (i < Text.Length && IsWordCharacter(Text[i]))
                    i++;
            }
            else
            {
                // Om nuvarande är symbol: hoppa över hela symbolgruppen
                while (i < Text.Length && !char.IsWhiteSpace(Text[i]) && !IsWordCharacter(Text[i]))
                    i++;
            }

            // Hoppa efter gruppen också whitespace ("stop at beginning of next word")
            while (i < Text.Length && char.IsWhiteSpace(Text[i]))
                i++;

            return i;
        }

        /// <summary>
        /// Letters, digits and underscore form words; every other non-space character belongs to a
        /// symbol group for word moves.
        /// </summary>
        private static bool IsWordCharacter(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_';
        }

        // --- Layout ---




        public override void Measure(SizeF availableSize)
        {
            // The box asks for no space when it is disposed, hidden or has no font.
            if (_isDisposed || !Visible || _font == null)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // The line height is recomputed here so that a new LineHeightMultiplier takes effect
            // on the next layout.
            _metrics = _font.Metrics;
            _lineHeight = (-_metrics.Ascent + _metrics.Descent) * _lineHeightMultiplier;

            // Wrap logic
            float targetWidth = FixedWidth.HasValue ? Math.Min(FixedWidth.Value, availableSize.Width) : availableSize.Width;
            // Without a FixedWidth, an already arranged width above 1 caps the wrap width so that
            // wrapping follows the real bounds. Example: available 300, bounds 250 and padding
            // 10+10 give a wrap width of 230, while the desired width stays 300.
            float maxW = (FixedWidth.HasValue ? targetWidth : (Bounds.Width > 1 ? Math.Min(Bounds.Width, targetWidth) : targetWidth)) - Padding.Left - Padding.Right;
            if (maxW < 0) maxW = 0;

            ProcessWrapping(maxW);

            // Height is total lines * lineHeight, clamped to _maxVisibleLines.
            float h = Math.Min(Math.Max(1, _lines.Count), _maxVisibleLines) * _lineHeight + Padding.Top + Padding.Bottom;

            // The height counts at least one row and at most MaxVisibleLines rows, plus padding,
            // and FixedHeight only raises it. Example: 8 lines, MaxVisibleLines 5, rows of 20 and
            // padding 4+4 give 108.
            if (FixedHeight.HasValue)
                h = Math.Max(h, FixedHeight.Value);

            DesiredSize = new SizeF(targetWidth, h);
        }

        /// <summary>
        /// A hidden box keeps its old bounds. A width change of more than 0.1 px marks the wrapping
        /// as stale so that Draw rewraps to the new width.
        /// </summary>
        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
                return;

            if (Math.Abs(Bounds.Width - finalRect.Width) > 0.1f)
            {
                _wrapInvalid = true;
            }

            Bounds = finalRect;
        }

        /// <summary>
        /// Hit testing covers only the box's own rectangle in local coordinates. Right and bottom
        /// edges are excluded.
        /// </summary>
        protected internal override Control? HitTest(PointF localPoint)
        {
            if (!Visible)
                return null;

            if (localPoint.X < 0 || localPoint.X >= Bounds.Width ||
                localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
                return null;

            return this;
        }

        /// <summary>
        /// The cursor blinks only while the box is editing, has focus and has no selection; each
        /// flip marks the box dirty again. Returning true while blinking is needed keeps the
        /// animation running even between flips.
        /// </summary>
        public override bool UpdateAnimation(float deltaTime)
        {
            bool animating = base.UpdateAnimation(deltaTime);
            bool needsCursorAnimation = IsEditing && HasInputFocus && !HasSelection();
            bool cursorVisuallyChanged = false;

            if (needsCursorAnimation)
            {
                if ((DateTime.Now - _lastBlinkTime).TotalMilliseconds >= CursorBlinkInterval)
                {
                    _showCursor = !_showCursor;
                    _lastBlinkTime = DateTime.Now;
                    cursorVisuallyChanged = true;
                }
            }

            // Replay cursor frames to drive the surface during keyboard editing.
            if (cursorVisuallyChanged)
            {
                IsDirty = false;
                MarkDirty();
            }

            return animating || needsCursorAnimation;
        }

        /// <summary>
        /// Draws inside a clip of the bounds: the placeholder or the selection highlight and text
        /// lines, then the cursor. If the wrapping is stale it is rebuilt first with the current
        /// padded width.
        /// </summary>
        public override void Draw(SKCanvas canvas)
        {
            if (_isDisposed || !Visible || _font == null || _textPaint == null) return;

            float availableWidth = Bounds.Width - Padding.Left - Padding.Right;

            // Just Draw (wrapping is calculated in Measure/Arrange)
            if (_wrapInvalid)
            {
                // Fallback
                ProcessWrapping(availableWidth);
            }

            canvas.Save();
            canvas.ClipRect(new SKRect(0, 0, Bounds.Width, Bounds.Height), SKClipOperation.Intersect, false);

            // The first baseline sits one ascent below the top of a row. lineHeightVal is the
            // unscaled glyph height used for the highlight and the cursor, while rows are spaced
            // by the scaled _lineHeight.
            float startY = -_metrics.Ascent;
            float lineHeightVal = -_metrics.Ascent + _metrics.Descent;

            float textTopOffset = Padding.Top;

            if (CenterContentVertically)
            {
                float availableHeight = Math.Max(0f, Bounds.Height - Padding.Top - Padding.Bottom);
                float renderedLines = Math.Max(1, Math.Min(_maxVisibleLines, Math.Max(1, _lines.Count)));
                // A single line is centered on its unscaled glyph height. Example: an available
                // height of 40 and a glyph height of 16 put the text 12 px below the top padding.
                float renderedHeight = renderedLines <= 1 ? lineHeightVal : renderedLines * _lineHeight;

                // If the content is not showing all available lines,
                // approximately center the rendered text block.
                if (_scrollOffset <= 0 && renderedHeight < availableHeight)
                {
                    textTopOffset += (availableHeight - renderedHeight) * 0.5f;
                }
            }

            // Empty or placeholder-only state
            if (string.IsNullOrEmpty(_text))
            {
                // The placeholder is drawn at the first row's baseline with the faded placeholder
                // paint.
                if (!IsEditing || ShowPlaceholderWhileEditing)
                {
                    float baseLineY = textTopOffset + startY;
                    DrawTextLine(canvas, Placeholder, Padding.Left, baseLineY, _placeholderPaint);
                }
            }
            else
            {
                // Selection Highlight
                if (HasSelection())
                {
                    // The highlight is drawn per row, from the measured prefix width to the end of
                    // the selected part of that row.
                    int selMin = Math.Min(_selectionStart, _cursorPosition);
                    int selMax = Math.Max(_selectionStart, _cursorPosition);

                    for (int i = 0; i < _lines.Count; i++)
                    {
                        var line = _lines[i];
                        int lineEnd = line.StartIndex + line.Length;

                        // Lines are in index order, so the loop stops at the first line that
                        // starts after the selection.
                        if (selMax <= line.StartIndex) break;
                        // Zero-length lines are not skipped by this test; they get a fixed 4 px
                        // marker so that selected blank lines still show.
                        if (selMin >= lineEnd && line.Length > 0) continue;

                        float y = textTopOffset + (i * _lineHeight) - _scrollOffset;
                        // Rows entirely above or below the visible area are skipped.
                        if (y + _lineHeight < 0 || y > Bounds.Height) continue;

                        int subStart = Math.Max(selMin, line.StartIndex) - line.StartIndex;
                        int subEnd = Math.Min(selMax, lineEnd) - line.StartIndex;

                        if (subEnd > subStart || line.Length == 0)
                        {
                            float startX = Padding.Left;
                            if (subStart > 0) startX += MeasureTextWidth(_text.AsSpan(line.StartIndex, subStart));

                            float width;
                            if (subEnd > subStart)
                                width = MeasureTextWidth(_text.AsSpan(line.StartIndex + subStart, subEnd - subStart));
                            else
                                width = 4; // Empty line selection indicator

                            // Selection covers full line height.
                            canvas.DrawRect(startX, y, width, lineHeightVal, _highlightPaint);
                        }
                    }
                }

                // Text
                for (int i = 0; i < _lines.Count; i++)
                {
                    var line = _lines[i];
                    // Rows above the top are skipped and the loop stops at the first row below the
                    // bottom. Empty lines draw nothing but still take up a row.
                    float y = textTopOffset + (i * _lineHeight) - _scrollOffset;
                    if (y + _lineHeight < 0) continue;
                    if (y > Bounds.Height) break;
                    if (line.Length == 0) continue;

                    string segment = _text.Substring(line.StartIndex, line.Length);

                    // Draw at baseLine.
                    DrawTextLine(canvas, segment, Padding.Left, y + startY, _textPaint);

                }
            }

            // Cursor
            if (IsEditing && HasInputFocus && !HasSelection() && _showCursor)
            {
                // The cursor is a vertical stroke from the top of its row down the glyph height,
                // at the x of its column.
                var (cLine, cCol) = GetLineAndColumn(_cursorPosition);
                float cx = GetCursorX(cLine, cCol);
                float cy = textTopOffset + cLine * _lineHeight - _scrollOffset;

                // Draw cursor vertically
                canvas.DrawLine(cx, cy, cx, cy + lineHeightVal, _cursorPaint);
            }

            canvas.Restore();
            IsDirty = false;
        }

        /// <summary>
        /// A second call does nothing. The static StyleManager handlers are removed before the
        /// paints and font are disposed; the handlers also check _isDisposed, so they do not touch
        /// the released objects.
        /// </summary>
        public override void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            StyleManager.FontPresetChanged -= OnFontPresetChanged;
            StyleManager.ColorChanged -= OnColorChanged;
            AnimationManager.Unregister(this);

            _highlightPaint?.Dispose();
            _highlightPaint = null!;

            _placeholderPaint?.Dispose();
            _placeholderPaint = null!;

            _textPaint?.Dispose();
            _textPaint = null!;

            _font?.Dispose();
            _font = null!;

            _cursorPaint?.Dispose();
            _cursorPaint = null!;

            base.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
