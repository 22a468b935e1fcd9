/*
 * Renders Markdown (parsed with Markdig) or a small HTML subset as styled, word-wrapped text on a
 * SkiaSharp canvas, with mouse selection, Ctrl+C copy and clickable links. Setting text, font,
 * markup or line height marks the layout stale. Measure always rebuilds the layout through
 * ProcessTextWrapping, and Draw and link hit-testing rebuild it when stale. ProcessTextWrapping
 * turns blocks or HTML paragraphs into runs and feeds them word by word into a shared line cursor,
 * which flushes finished lines into _lines. Draw, GetCharacterIndexFromLocation and
 * GetLinkUrlFromLocation each repeat the same geometry (padding, vertical alignment, per-line
 * horizontal alignment and indent), so pointer positions map onto the drawn text. Selection and
 * copying work on character indexes that count only the laid-out run text plus one per forced line
 * break, not positions in the source string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using SkiaSharp;
using syrarix.UI.Core;

namespace syrarix.UI.Controls
{
    public partial class TextBlock : Control
    {
        /// <summary>
        /// Source string; a null from the setter is stored as is, and ProcessTextWrapping treats it
        /// like empty text.
        /// </summary>
        private string _text = string.Empty;
        private LabelFont _fontType = LabelFont.Normal;
        private TextAlignment _textAlignment = TextAlignment.Left;
        /// <summary>
        /// Defaults to Markdown; only TextMarkup.Html switches ProcessTextWrapping to the HTML
        /// reader, and every other value goes through Markdig.
        /// </summary>
        private TextMarkup _markup = TextMarkup.Markdown;
        private ColorKey _colorKey = ColorKey.Text;
        /// <summary>
        /// When set, it wins over the theme color from _colorKey for the text paint, and theme
        /// color changes are then ignored.
        /// </summary>
        private SKColor? _overrideTextColor = null;
        /// <summary>
        /// Scales the font's ascent-to-descent height into _lineHeightPixels; 1.2 adds 20 percent
        /// spacing.
        /// </summary>
        private float _lineHeightMultiplier = 1.2f;
        /// <summary>
        /// Selection bounds as indexes into the laid-out character sequence, with -1 meaning no
        /// selection. Start may be greater than end after a backward drag, so readers take Math.Min
        /// and Math.Max.
        /// </summary>
        private int _selectionStart = -1;
        private int _selectionEnd = -1;
        /// <summary>
        /// Index of the character under the mouse press; -1 outside a drag.
        /// </summary>
        private int _selectionAnchorChar = -1;
        private bool _isSelecting = false;
        /// <summary>
        /// Last link under the pointer, kept only so the cursor change fires once per transition.
        /// </summary>
        private string _hoveredLinkUrl = null;
        
        private SKPaint _highlightPaint;
        private SKPaint _textPaint;
        /// <summary>
        /// _font drives line height and baseline math; the other fonts share its preset size and
        /// differ only in typeface or slant.
        /// </summary>
        private SKFont _font;
        private SKTypeface _typeface;
        private SKFont _boldFont;
        private SKTypeface _boldTypeface;
        private SKFont _italicFont;
        private SKFont _boldItalicFont;
        private SKFont _codeFont;
        
        /// <summary>
        /// Total text height from the last wrap (line count times _lineHeightPixels), read by
        /// Measure.
        /// </summary>
        private float _calculatedHeight;
        
        // Cached Layout Math
        private float _lineHeightPixels;
        /// <summary>
        /// The fields from here to _visualLineIndent are the cursor of a wrapping pass: the width
        /// and character count of the line being built, the index its first character will get, and
        /// the left offset it will be flushed with.
        /// </summary>
        private float _currentLineWidth;
        private int _lineStartIndex;
        private int _currentLineLength;
        /// <summary>
        /// Content width the current wrap targets, already net of horizontal padding.
        /// </summary>
        private float _maxWidth;
        private float _visualLineIndent = 0;

        /// <summary>
        /// Starts true so the first Draw wraps even without a prior Measure; text and font changes
        /// set it again, and so does Arrange when the width changes.
        /// </summary>
        private bool _textLayoutInvalid = true;

        /// <summary>
        /// Result of the last wrap; every drawing, selection and hit-test path reads it.
        /// </summary>
        private readonly List<TextLine> _lines = new List<TextLine>();
        /// <summary>
        /// Matches either an HTML comment, which captures no groups so ParseHtml skips it, or a
        /// tag. For a tag, group 1 holds a closing slash, group 2 the name and group 3 the raw
        /// attributes.
        /// </summary>
        private static readonly Regex HtmlTag = new Regex(
            @"<!--[\s\S]*?-->|<(/?)([A-Za-z][A-Za-z0-9]*)\b([^>]*)>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Reads an href value in double quotes (group 1), single quotes (group 2) or bare (group
        /// 3), matched case-insensitively.
        /// </summary>
        private static readonly Regex HtmlHref = new Regex(
            @"\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Runs of the line being built; the list is handed to the TextLine on flush and then
        /// replaced, never cleared in place.
        /// </summary>
        private List<TextRun> _currentLineRuns = new List<TextRun>();

        /// <summary>
        /// Any change marks the layout stale and asks for a new layout pass, since line count and
        /// height depend on the text.
        /// </summary>
        public string Text 
        { 
            get => _text; 
            set 
            {
                if (_text != value)
                {
                    _text = value;
                    _textLayoutInvalid = true;
                    MarkDirty();
                    NeedsLayout?.Invoke();
                }
            }
        }

        /// <summary>
        /// Rebuilds all fonts before invalidating, so the next wrap measures with the new preset.
        /// </summary>
        public LabelFont Font 
        { 
            get => _fontType; 
            set 
            {
                if (_fontType != value)
                {
                    _fontType = value;
                    UpdateFontResources();
                    _textLayoutInvalid = true;
                    MarkDirty();
                    NeedsLayout?.Invoke();
                }
            }
        }

        /// <summary>
        /// Alignment only shifts lines at draw and hit-test time, so no re-wrap is needed.
        /// </summary>
        public TextAlignment TextAlignment 
        {
            get => _textAlignment;
            set 
            {
                if (_textAlignment != value)
                {
                    _textAlignment = value;
                    MarkDirty();
                }
            }
        }

        public TextMarkup Markup
        {
            get => _markup;
            set
            {
                if (_markup != value)
                {
                    _markup = value;
                    _textLayoutInvalid = true;
                    MarkDirty();
                    NeedsLayout?.Invoke();
                }
            }
        }

        /// <summary>
        /// Also gates hovering: with no subscriber, links never change the cursor and clicks on
        /// them do nothing.
        /// </summary>
        public event System.Action<string>? LinkClicked;

        /// <summary>
        /// Color does not change metrics, so only the paint is updated and a repaint requested;
        /// while the paint is still null only the key is stored.
        /// </summary>
        public ColorKey Color 
        { 
            get => _colorKey; 
            set 
            {
                if (_colorKey != value) 
                { 
                    _colorKey = value; 
                    if (_textPaint != null) _textPaint.Color = StyleManager.GetColor(value); 
                    MarkDirty(); 
                }
            }
        }

        /// <summary>
        /// Clearing it to null restores the theme color for _colorKey.
        /// </summary>
        public SKColor? OverrideTextColor
        { 
            get => _overrideTextColor; 
            set 
            {
                if (_overrideTextColor != value) 
                { 
                    _overrideTextColor = value; 
                    if (_textPaint != null) _textPaint.Color = value ?? StyleManager.GetColor(Color); 
                    MarkDirty(); 
                }
            }
        }

        /// <summary>
        /// Recomputes the pixel line height right away; for example, ascent -12 and descent 3 give
        /// 15 pixels, and times 1.2 that is 18.
        /// </summary>
        public float LineHeightMultiplier
        {
            get => _lineHeightMultiplier; 
            set 
            {
                if (_lineHeightMultiplier != value) 
                { 
                    _lineHeightMultiplier = value; 
                    if (_font != null) _lineHeightPixels = (-_font.Metrics.Ascent + _font.Metrics.Descent) * value;
                    _textLayoutInvalid = true; 
                    MarkDirty(); 
                    NeedsLayout?.Invoke(); 
                }
            }
        }

        /// <summary>
        /// Only controls whether a mouse press starts a selection; link clicks work regardless.
        /// </summary>
        public bool IsSelectable 
        { 
            get; 
            set; 
        }
        /// <summary>
        /// A press without a drag leaves start equal to end, which counts as no selection.
        /// </summary>
        public bool HasSelection => _selectionStart != -1 && _selectionEnd != -1 && _selectionStart != _selectionEnd;

        /// <summary>
        /// Walks the lines whose index range overlaps the selection and copies the overlapping
        /// slice of each run, then joins consecutive lines. A gap in indexes left by a forced break
        /// becomes a newline; a plain wrap becomes a space unless a boundary character allows
        /// breaking anywhere.
        /// </summary>
        public string SelectedText 
        {
            get 
            {
                if (!HasSelection) return string.Empty;
                
                int start = Math.Min(_selectionStart, _selectionEnd);
                int end = Math.Max(_selectionStart, _selectionEnd);
                

                var sb = new System.Text.StringBuilder();
                
                for (int i = 0; i < _lines.Count; i++)
                {
                    var line = _lines[i];
                    int lineStart = line.OriginalStartIndex;
                    int lineEnd = lineStart + line.Length;
                    // Lines are in index order, so once a line starts at or after the end, no
                    // later line can overlap.
                    if (end <= lineStart)
                        break;

                    if (start < lineEnd)
                    {
                        int overlapStart = Math.Max(start, lineStart);
                        int overlapEnd = Math.Min(end, lineEnd);
                        int localStart = overlapStart - lineStart;
                        // Despite its name this is the overlap length, so localStart + localEnd is
                        // the line-local end.
                        int localEnd = overlapEnd - overlapStart;
                        int currentCharIdx = 0;
                        
                        foreach (var run in line.Runs)
                        {
                            int runLength = run.Text.Length;
                            int runEnd = currentCharIdx + runLength;
                            
                            // Example: a line-local selection from 3 to 7 over runs "ab" (0 to 2)
                            // and "cdefg" (2 to 7) skips the first run and takes Substring(1, 4)
                            // of the second, "defg".
                            if (localStart < runEnd && localStart + localEnd > currentCharIdx)
                            {
                                int start2 = Math.Max(0, localStart - currentCharIdx);
                                int end2 = Math.Min(runLength, (localStart + localEnd) - currentCharIdx);

                                sb.Append(run.Text.Substring(start2, end2 - start2));
                            }
                            currentCharIdx += runLength;
                        }

                        if (i < _lines.Count - 1)
                        {
                            var next = _lines[i + 1];

                            // ForceLineBreak advances the index one past the flushed text, so a
                            // gap here marks an explicit break.
                            if (next.OriginalStartIndex > lineEnd)
                                sb.AppendLine();
                            else if (!WrapJoinsWithoutSpace(line, next))
                                sb.Append(" ");
                        }
                    }
                }
                
                return sb.ToString();
            }
        }

        /// <summary>
        /// Flattens Markdig's inline tree into styled runs by recursion, passing the inherited
        /// bold, italic, code and link state down; link text is always bold. LinkInline and
        /// EmphasisInline derive from ContainerInline, so they must be tested before the generic
        /// container branch, which only forwards state. Inline types not matched here add no text.
        /// </summary>
        private List<TextRun> FlattenInlines(ContainerInline inlines, bool isBold = false, bool isItalic = false, bool isCode = false, string? linkUrl = null)
        {
            var runs = new List<TextRun>();

            if (inlines == null)
                return runs;

            foreach (var inline in inlines)
            {
                if (inline is LiteralInline literal)
                {
                    runs.Add(new TextRun { 
                        Text = literal.Content.ToString(), 
                        IsBold = isBold || linkUrl != null, 
                        IsItalic = isItalic, 
                        IsCode = isCode, 
                        LinkUrl = linkUrl 
                    });
                }
                else if (inline is EmphasisInline emphasis)
                {
                    // Two delimiters (**x**) mean bold and one (*x*) means italic. Either adds to
                    // what the parent already set, so ** inside * yields bold italic.
                    bool bold = isBold || emphasis.DelimiterCount == 2;
                    bool italic = isItalic || emphasis.DelimiterCount == 1;
                    runs.AddRange(FlattenInlines(emphasis, bold, italic, isCode, linkUrl));
                }
                else if (inline is LinkInline link)
                {
                    runs.AddRange(FlattenInlines(link, true, isItalic, isCode, link.Url));
                }
                else if (inline is CodeInline code)
                {
                    runs.Add(new TextRun { 
                        Text = code.Content, 
                        IsBold = isBold || linkUrl != null, 
                        IsItalic = isItalic, 
                        IsCode = true, 
                        LinkUrl = linkUrl 
                    });
                }
                else if (inline is LineBreakInline)
                {
                    // Line break inlines become a lone "\n" run, which LayoutParagraphRuns turns
                    // into a forced line break.
                    runs.Add(new TextRun { 
                        Text = "\n", 
                        IsBold = isBold || linkUrl != null, 
                        IsItalic = isItalic, 
                        IsCode = isCode, 
                        LinkUrl = linkUrl 
                    });
                }
                else if (inline is ContainerInline container)
                {
                    runs.AddRange(FlattenInlines(container, isBold, isItalic, isCode, linkUrl));
                }
            }

            return runs;
        }

        /// <summary>
        /// Text is assigned before any fonts exist; no layout runs here, and ProcessTextWrapping
        /// returns early while _font is null.
        /// </summary>
        public TextBlock(string text = "") 
        { 
            Text = text; 
            InitializeResources(); 
        }

        /// <summary>
        /// Subscribes to StyleManager's preset and color events, which Dispose detaches, and builds
        /// the highlight paint once; the fonts and the text paint come from UpdateFontResources.
        /// </summary>
        private void InitializeResources() 
        {
            StyleManager.FontPresetChanged += OnFontPresetChanged; 
            StyleManager.ColorChanged += OnColorChanged;
            _highlightPaint = new SKPaint { 
                Color = StyleManager.GetColor(ColorKey.SelectionHighlight), 
                Style = SKPaintStyle.Fill 
            }; 

            UpdateFontResources();
        }              

        /// <summary>
        /// Disposes the previous fonts and text paint, then rebuilds them from the current preset.
        /// The regular and italic fonts share the preset typeface, italic being a -0.25 horizontal
        /// skew, while bold and bold italic use StyleManager.Bold; all of them and the code font
        /// use the preset size. Also refreshes _lineHeightPixels, so it must run whenever the
        /// preset changes.
        /// </summary>
        private void UpdateFontResources() 
        {
            _textPaint?.Dispose(); 
            
            _font?.Dispose(); 
            
            _boldFont?.Dispose();
            
            _italicFont?.Dispose();
            _boldItalicFont?.Dispose();
            
            _codeFont?.Dispose();

            var p = StyleManager.GetPreset(Font);

            _typeface = StyleManager.GetTypeface(Font, p.Style);
            _font = new SKFont(_typeface, p.Size, 1, 0) { 
                Subpixel = true, 
                Hinting = SKFontHinting.Full, 
                Edging = SKFontEdging.SubpixelAntialias 
            };

            _boldTypeface = StyleManager.GetTypeface(StyleManager.Bold);
            _boldFont = new SKFont(_boldTypeface, p.Size, 1, 0) { 
                Subpixel = true, 
                Hinting = SKFontHinting.Full, 
                Edging = SKFontEdging.SubpixelAntialias 
            };

            _italicFont = new SKFont(_typeface, p.Size, 1, 0) { 
                Subpixel = true, 
                Hinting = SKFontHinting.Full, 
                Edging = SKFontEdging.SubpixelAntialias, 
                SkewX = -0.25f 
            };
            
            _boldItalicFont = new SKFont(_boldTypeface, p.Size, 1, 0) {
                Subpixel = true,
                Hinting = SKFontHinting.Full,
                Edging = SKFontEdging.SubpixelAntialias,
                SkewX = -0.25f
            };
            
            // Monospace font
            var codeTypeface = StyleManager.InstalledTypeface("Consolas") ?? 
                               StyleManager.InstalledTypeface("Courier New") ?? 
                               SKTypeface.FromFamilyName("Monospace");
            // Tries the installed families in order and otherwise falls back to SkiaSharp's
            // family-name lookup.
            _codeFont = new SKFont(codeTypeface, p.Size, 1, 0) { 
                Subpixel = true, 
                Hinting = SKFontHinting.Full, 
                Edging = SKFontEdging.SubpixelAntialias 
            };
            
            // Text color follows the override when set, otherwise the theme color for _colorKey.
            _textPaint = new SKPaint { 
                Color = _overrideTextColor ?? StyleManager.GetColor(Color), 
                IsAntialias = true, 
                Style = SKPaintStyle.Fill 
            };          
            // Skia reports ascent as negative, so -Ascent + Descent is the full glyph height
            // before the multiplier.
            var m = _font.Metrics; 
            _lineHeightPixels = (-m.Ascent + m.Descent) * LineHeightMultiplier; 
        }   

        /// <summary>
        /// Code wins over all other styling, then bold italic, bold, italic and regular. Each null
        /// font falls back toward _font, and a bold link inside code still draws monospace.
        /// </summary>
        private SKFont GetFontForRun(TextRun run)
        {
            if (run.IsCode)
                return _codeFont ?? _font!;
            
            if (run.IsBold && run.IsItalic)
                return _boldItalicFont ?? _boldFont ?? _font!;
            
            if (run.IsBold)
                return _boldFont ?? _font!;
            
            if (run.IsItalic)
                return _italicFont ?? _font!;
            
            return _font!;
        }

        /// <summary>
        /// Uses FontFallback whenever it reports that the font cannot render the text alone, so
        /// widths match what DrawRunText draws.
        /// </summary>
        private static float MeasureRunText(SKFont font, ReadOnlySpan<char> text)
        {
            if (FontFallback.RequiresFallback(font, text))
                return FontFallback.MeasureText(font, text);

            return font.MeasureText(text);
        }

        /// <summary>
        /// Mirrors MeasureRunText's check, so drawing and measuring take the same path.
        /// </summary>
        private static void DrawRunText(SKCanvas canvas, string text, float x, float y, SKFont font, SKPaint paint)
        {
            if (FontFallback.RequiresFallback(font, text.AsSpan()))
            {
                FontFallback.DrawText(canvas, text.AsSpan(), x, y, font, paint);
                return;
            }

            canvas.DrawText(text, x, y, font, paint);
        }

        /// <summary>
        /// Only the preset this block uses matters; fonts are rebuilt and the layout redone because
        /// metrics may change.
        /// </summary>
        private void OnFontPresetChanged(LabelFont changedFont) 
        { 
            if (changedFont == Font) {
                UpdateFontResources(); 
                _textLayoutInvalid = true; 
                MarkDirty(); 
                NeedsLayout?.Invoke(); 
            }
        }
        
        /// <summary>
        /// An override color stays fixed under theme changes.
        /// </summary>
        private void OnColorChanged(ColorKey changedKey) 
        { 
            if (!_overrideTextColor.HasValue && changedKey == Color) {
                _textPaint.Color = StyleManager.GetColor(changedKey); 
                MarkDirty(); 
            }
        }

        /// <summary>
        /// Detaches from StyleManager's events so they stop calling into this control.
        /// </summary>
        public override void Dispose() 
        { 
            StyleManager.FontPresetChanged -= OnFontPresetChanged; 
            StyleManager.ColorChanged -= OnColorChanged; 
            
            base.Dispose(); 
        }


        // --- Layout Engine ---

        private void ProcessTextWrapping(float maxWidth)
        {
            // Resets the line cursor and rebuilds _lines for the given content width, from HTML
            // paragraphs or a Markdig document, then flushes the last line and trims trailing
            // blank lines. Empty text or a missing font leaves zero lines and still marks the
            // layout valid.
            _lines.Clear();
            _maxWidth = maxWidth;
            
            _currentLineRuns = new List<TextRun>();
            _currentLineWidth = 0f;
            _lineStartIndex = 0;
            _currentLineLength = 0;
            _visualLineIndent = 0f;

            if (string.IsNullOrEmpty(Text) || _font == null)
            {
                _textLayoutInvalid = false;
                return;
            }

            if (Markup == TextMarkup.Html)
            {
                ProcessHtml();
            }
            else
            {
                // A default pipeline with no extensions is built on every wrap.
                var pipeline = new MarkdownPipelineBuilder().Build(); 
                var document = Markdig.Markdown.Parse(Text, pipeline);

                ProcessBlock(document, 0f);
            }

            // The indent is whatever the last paragraph left, so a trailing partial line keeps its
            // position.
            FlushCurrentLine(_visualLineIndent);
            TrimTrailingBlankLines(); // Remove stubborn ghost spaces at the end
            
            // Example: 4 lines at 18 pixels give 72; Measure adds the padding.
            _calculatedHeight = _lines.Count * _lineHeightPixels;
            _textLayoutInvalid = false;
        }

        /// <summary>
        /// Removes lines from the end while they have no runs or only whitespace, including blank
        /// separator lines, and stops at the first line with visible text.
        /// </summary>
        private void TrimTrailingBlankLines()
        {
            while (_lines.Count > 0)
            {
                var lastLine = _lines[_lines.Count - 1];

                if (lastLine.Runs.Count == 0 || lastLine.Runs.All(run => string.IsNullOrWhiteSpace(run.Text)))
                    _lines.RemoveAt(_lines.Count - 1);
                else
                    break;
            }
        }

        /// <summary>
        /// A loose list (items separated by blank lines in the source) keeps a blank line between
        /// its items; a tight one does not.
        /// </summary>
        private static bool HasLongItems(ContainerBlock block) => block is ListBlock list && list.IsLoose;

        /// <summary>
        /// Walks a Markdig container recursively. Leaf blocks with inlines become paragraphs laid
        /// out at indentPixels, and nested containers recurse with quotes indented 15 pixels and
        /// lists 20. Sibling blocks get a blank line between them, except before the first block,
        /// before a nested list and between items of a tight list. The first paragraph of a list
        /// item gets a bullet or number, and its wrapped lines hang after that prefix.
        /// </summary>
        private void ProcessBlock(ContainerBlock block, float indentPixels = 0f)
        {
            // Each list item works out its own number: the list's OrderedStart, or 1, plus its
            // position in the list. For example, start 3 and index 2 give "5. ".
            int orderedCounter = 1;
            var listBlock = block as ListBlock ?? (block is ListItemBlock ? block.Parent as ListBlock : null);
            bool isListOrdered = listBlock != null && listBlock.IsOrdered;
            if (listBlock != null && listBlock.OrderedStart != null && int.TryParse(listBlock.OrderedStart, out int start)) orderedCounter = start;
            if (block is ListItemBlock && listBlock != null) orderedCounter += listBlock.IndexOf(block);

            bool isFirst = true;

            foreach (var subBlock in block)
            {
                bool isNestedContainer = subBlock is ListBlock || (subBlock is ListItemBlock && !HasLongItems(block));

                // The _lines.Count > 0 test keeps the output from opening with a blank line.
                if (!isFirst && _lines.Count > 0 && !isNestedContainer) 
                    AddBlankLine();

                isFirst = false;

                if (subBlock is LeafBlock leaf)
                {
                    if (leaf.Inline != null)
                    {
                        var paraRuns = FlattenInlines(leaf.Inline);

                        // Headings keep the body size and are only made bold; TextRun is a struct,
                        // so each modified copy is written back into the list.
                        if (subBlock is HeadingBlock) 
                            for (int i = 0; i < paraRuns.Count; i++) { 
                                var run = paraRuns[i]; 
                                run.IsBold = true; 
                                paraRuns[i] = run; 
                            }

                        float currentBlockHanging = indentPixels;
                        
                        // Only the first leaf of an item carries the marker; later paragraphs of
                        // the same item start at the plain indent.
                        if (subBlock.Parent is ListItemBlock container && 
                            container.Count > 0 && 
                            container[0] == subBlock)
                        {
                            // Example: with indent 20 and a bullet 12 pixels wide, the bullet
                            // starts at 20 and every wrapped line of the paragraph starts at 32.
                            string prefix = isListOrdered ? $"{orderedCounter}. " : "• ";
                            var bullet = new TextRun { Text = prefix, IsBold = true, Width = 0 };
                            bullet.Width = MeasureRunText(GetFontForRun(bullet), bullet.Text.AsSpan());
                            _visualLineIndent = indentPixels; 
                            AddRunToLine(bullet, indentPixels + bullet.Width);
                            currentBlockHanging += bullet.Width; 
                        }
                        else
                        {
                            _visualLineIndent = indentPixels;
                            currentBlockHanging = indentPixels;
                        }

                        LayoutParagraphRuns(paraRuns, currentBlockHanging); 
                    }
                }
                else if (subBlock is ContainerBlock innerContainer)
                {
                    // List items under a list recurse at the list's own indent, so the 20 pixels
                    // are added once per list level.
                    float visualOffset = indentPixels;
                    if (innerContainer is QuoteBlock) visualOffset += 15f;
                    else if (innerContainer is ListBlock) visualOffset += 20f;
                    
                    ProcessBlock(innerContainer, visualOffset);
                }

                if (subBlock is ListItemBlock)
                    orderedCounter++;
            }
        }

        /// <summary>
        /// Splits each run into words and whitespace, keeping the separators because the split
        /// pattern captures them, and feeds each piece into the current line. It flushes at the end
        /// so the next block starts on a new line. Example: "ab  cd" splits into "ab", "  " and
        /// "cd".
        /// </summary>
        private void LayoutParagraphRuns(List<TextRun> paraRuns, float hangingIndent)
        {
            foreach (var run in paraRuns)
            {
                var words = Regex.Split(run.Text, @"(\s+)"); 
                var wordFont = GetFontForRun(run);

                foreach (var word in words)
                {
                    // Split yields empty strings when text starts or ends with whitespace; they
                    // add nothing.
                    if (string.IsNullOrEmpty(word)) continue;

                    // If the word contains a \n, split and manually drop to the next line
                    if (word.IndexOf('\n') >= 0 || word.IndexOf('\r') >= 0)
                    {
                        // A whitespace piece holding a newline, including a "\n" break run,
                        // becomes one forced break, and its other spaces are dropped.
                        ForceLineBreak(hangingIndent);
                        continue;
                    }

                    bool isWhitespace = string.IsNullOrWhiteSpace(word);

                    // For regular text, chunk by Grapheme
                    if (!isWhitespace && LineBreaking.ContainsBreakAnywhere(word.AsSpan()))
                    {
                        // Words containing characters that LineBreaking allows breaking anywhere
                        // are cut into its wrap segments, each added as a separate run so the line
                        // can wrap between them.
                        foreach (var (segmentStart, segmentLength) in LineBreaking.GetWrapSegments(word, 0, word.Length))
                            AddParagraphRun(run, wordFont, word.Substring(segmentStart, segmentLength), hangingIndent, false);
                        
                        continue; 
                    }

                    AddParagraphRun(run, wordFont, word, hangingIndent, isWhitespace);
                }
            }

            FlushCurrentLine(_visualLineIndent);
        }
        
        // Injects an empty line so Spacer blocks work properly
        private void AddBlankLine()
        {
            // Blank separator lines take the current start index and zero length, so they occupy
            // no index range.
            _lines.Add(new TextLine { 
                Runs = new List<TextRun>(), 
                Width = 0f, 
                OriginalStartIndex = _lineStartIndex, 
                Length = 0, 
                Indent = 0f 
            });
        }

        /// <summary>
        /// An empty current line is not flushed, so consecutive breaks advance the index without
        /// adding blank lines. nextIndent becomes the indent of the line that follows.
        /// </summary>
        private void ForceLineBreak(float nextIndent)
        {
            FlushCurrentLine(_visualLineIndent); 
            _lineStartIndex += 1; // +1 so text selection tracking doesn't get lost
            _visualLineIndent = nextIndent;
        }

        /// <summary>
        /// Copies the source run's styling onto one piece of it and measures that piece with the
        /// run's font.
        /// </summary>
        private void AddParagraphRun(TextRun source, SKFont runFont, string text, float hangingIndent, bool isWhitespace)
        {
            var chunkRun = new TextRun { 
                Text = text, 
                IsBold = source.IsBold, 
                IsItalic = source.IsItalic, 
                IsCode = source.IsCode, 
                LinkUrl = source.LinkUrl, 
                Width = MeasureRunText(runFont, text.AsSpan()) 
            };

            AddRunToLine(chunkRun, hangingIndent, isWhitespace);
        }
        
        /// <summary>
        /// Appends when the run fits within _maxWidth after the current indent, when the line is
        /// still empty, or when the run is whitespace. An empty line takes a word wider than the
        /// line, which then overflows instead of wrapping forever; whitespace never wraps and stays
        /// at the end of its line. Otherwise the line is flushed with its own indent and the run
        /// starts a new line at wrapIndent. Example: max 100, indent 20 and width 70 plus a
        /// 15-pixel word give 105, so it wraps.
        /// </summary>
        private void AddRunToLine(TextRun run, float wrapIndent, bool isWhitespace = false)
        {
            if (_currentLineWidth + run.Width + _visualLineIndent <= _maxWidth || _currentLineRuns.Count == 0 || isWhitespace)
            {
                AppendRunToCurrentLine(run);
            }
            else
            {
                FlushCurrentLine(_visualLineIndent);
                _visualLineIndent = wrapIndent;
                if (!isWhitespace) 
                    AppendRunToCurrentLine(run);
            }
        }

        /// <summary>
        /// Merges into the previous run when all styling and the link match, keeping lines to few
        /// runs; TextRun is a struct, so the merged copy is written back. The width and length
        /// counters grow in both paths.
        /// </summary>
        private void AppendRunToCurrentLine(TextRun run)
        {
            if (_currentLineRuns.Count > 0)
            {
                var lastRun = _currentLineRuns[_currentLineRuns.Count - 1];
                
                if (lastRun.IsBold == run.IsBold && lastRun.IsItalic == run.IsItalic && 
                    lastRun.IsCode == run.IsCode && lastRun.LinkUrl == run.LinkUrl)
                {
                    lastRun.Text += run.Text;
                    lastRun.Width += run.Width;
                    _currentLineRuns[_currentLineRuns.Count - 1] = lastRun;
                    
                    _currentLineWidth += run.Width;
                    _currentLineLength += run.Text.Length;
                    return;
                }
            }

            _currentLineRuns.Add(run);
            _currentLineWidth += run.Width;
            _currentLineLength += run.Text.Length;
        }

        /// <summary>
        /// Does nothing for an empty line. Otherwise the run list moves into the new TextLine and a
        /// fresh list replaces it, because clearing it would also empty the stored line; the start
        /// index advances by the flushed length.
        /// </summary>
        private void FlushCurrentLine(float indent)
        {
            if (_currentLineRuns.Count > 0)
            {
                _lines.Add(new TextLine { 
                    Runs = _currentLineRuns, 
                    Width = _currentLineWidth, 
                    OriginalStartIndex = _lineStartIndex, 
                    Length = _currentLineLength, 
                    Indent = indent 
                });

                _lineStartIndex += _currentLineLength;
                _currentLineRuns = new List<TextRun>();
                _currentLineWidth = 0f;
                _currentLineLength = 0;
            }
        }

        /// <summary>
        /// Always re-wraps at the available width minus horizontal padding, clamped at zero, where
        /// each line still holds at least one run. The desired size is the widest line plus padding
        /// by the text height plus padding.
        /// </summary>
        public override void Measure(SizeF availableSize) 
        {
            if (!Visible) {
                DesiredSize = SizeF.Empty;
                return; 
            }

            float maxWidth = availableSize.Width - Padding.Left - Padding.Right;
            if (maxWidth < 0) maxWidth = 0;
            
            ProcessTextWrapping(maxWidth);

            float maxLineWidth = 0f;
            foreach (var line in _lines)
                if (line.Width > maxLineWidth) maxLineWidth = line.Width;

            DesiredSize = new SizeF(maxLineWidth + Padding.Left + Padding.Right, _calculatedHeight + Padding.Top + Padding.Bottom);
        }

        public override void Arrange(RectangleF finalRect) 
        { 
            // A width change beyond 0.1 pixels makes Draw re-wrap at the new width; height changes
            // keep the layout.
            if (Math.Abs(Bounds.Width - finalRect.Width) > 0.1f) _textLayoutInvalid = true; 
            
            base.Arrange(finalRect);
        }

        /// <summary>
        /// Re-wraps if stale, then draws each line at its baseline, shifted by alignment and
        /// indent, painting selection highlights behind runs before their text. The hit-test
        /// methods repeat this geometry, so a change here must be made in all three.
        /// </summary>
        public override void Draw(SKCanvas? canvas)
        {
            if (!Visible || _font == null || _textPaint == null) return;
            
            if (_textLayoutInvalid) 
                ProcessTextWrapping(Bounds.Width - Padding.Left - Padding.Right);

            float startX = (float)Padding.Left; 
            // Ascent is negative, so the first baseline sits one ascent below the top padding.
            // Center alignment adds half the free height, which is negative when the text
            // overflows.
            float currentY = Padding.Top - _font.Metrics.Ascent;
            
            float totalTextHeight = _lines.Count * _lineHeightPixels;
            float availableHeight = Bounds.Height - Padding.Top - Padding.Bottom;
            
            if (VerticalAlignment == VerticalAlignment.Center) 
                currentY += (availableHeight - totalTextHeight) / 2f; 
            else if (VerticalAlignment == VerticalAlignment.Bottom) 
                currentY += availableHeight - totalTextHeight;

            canvas.Save(); 
            // Clips to the control's own bounds, so overflowing lines are cut off.
            canvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));

            int hlStart = -1, hlEnd = -1;
            if (HasSelection) { 
                hlStart = Math.Min(_selectionStart, _selectionEnd); 
                hlEnd = Math.Max(_selectionStart, _selectionEnd); 
            }

            for (int li = 0; li < _lines.Count; li++)
            {
                var line = _lines[li];
                float lineX = 0f;
                
                switch (TextAlignment) 
                { 
                    case TextAlignment.Center: 
                        // Example: 200 pixels of content and a 120-pixel line give an offset of
                        // 40; left alignment keeps 0.
                        lineX = ((float)Bounds.Width - (float)Padding.Left - (float)Padding.Right - line.Width) / 2f; 
                        break;
                    case TextAlignment.Right: 
                        lineX = (float)Bounds.Width - (float)Padding.Left - (float)Padding.Right - line.Width; 
                        break;
                }

                float baselineY = currentY + li * _lineHeightPixels; 
                float currentX = startX + lineX + line.Indent; 
                int currentCharIdx = line.OriginalStartIndex;

                foreach (var run in line.Runs)
                {
                    var runFont = GetFontForRun(run);
                    int runLength = run.Text.Length;
                    int runEnd = currentCharIdx + runLength;

                    // Draw Selection Highlight
                    if (HasSelection && hlEnd > currentCharIdx && hlStart < runEnd)
                    {
                        // Converts the global overlap to run-local offsets and measures the
                        // unselected prefix and the selected slice, so the rectangle covers
                        // exactly those characters, from the run font's ascent to its descent.
                        int overlapStart = Math.Max(hlStart, currentCharIdx);
                        int overlapEnd = Math.Min(hlEnd, runEnd);
                        
                        if (overlapEnd > overlapStart)
                        {
                            int localStart = overlapStart - currentCharIdx;
                            int localLength = overlapEnd - overlapStart;
                            
                            float xOffset = 0f;

                            if (localStart > 0) 
                                xOffset = MeasureRunText(runFont, run.Text.AsSpan(0, localStart));

                            float width = MeasureRunText(runFont, run.Text.AsSpan(localStart, localLength)); 
                            
                            var metrics = runFont.Metrics; 

                            canvas.DrawRect(currentX + xOffset, baselineY + metrics.Ascent, width, (baselineY + metrics.Descent) - (baselineY + metrics.Ascent), _highlightPaint);
                        }
                    }
                    
                    DrawRunText(canvas, run.Text, currentX, baselineY, runFont, _textPaint); 
                    // Advances by the width stored at layout time rather than measuring again.
                    currentX += run.Width; 
                    currentCharIdx += runLength;
                }
            }

            canvas.Restore(); 
            IsDirty = false;
        }

        /// <summary>
        /// Opts into all mouse and key events; the handlers decide what to act on.
        /// </summary>
        protected override bool HandlesMouseDown => true;
        protected override bool HandlesMouseMove => true;
        protected override bool HandlesMouseUp => true;
        protected override bool HandlesMouseClick => true;
        protected override bool HandlesKeyDown => true;

        /// <summary>
        /// Capturing keeps moves outside the bounds flowing to the drag, and focus lets Ctrl+C and
        /// focus loss act on the selection. The press starts an empty selection at the anchor.
        /// </summary>
        protected override void OnMouseDown(MouseEvent e)
        {
            if (!IsSelectable)
                return;

            CaptureMouse();
            SetFocus();

            _isSelecting = true;
            var index = GetCharacterIndexFromLocation(e.Location);
            _selectionAnchorChar = index;
            _selectionStart = index;
            _selectionEnd = index;
            MarkDirty();
            e.Handled = true;
        }

        /// <summary>
        /// While dragging, the selection follows the pointer; otherwise the pointer only drives
        /// link hovering.
        /// </summary>
        protected override void OnMouseMove(MouseEvent e) 
        { 
            if (_isSelecting)
            { 
                UpdateSelectionFromLocation(e.Location);
                MarkDirty(); 
            }
            else
            {
                UpdateHoveredLink(e.Location);
            }
        }

        /// <summary>
        /// Ends the drag but keeps the selection for copying.
        /// </summary>
        protected override void OnMouseUp(MouseEvent e) 
        { 
            if (_isSelecting) 
            {
                _isSelecting = false; 
                _selectionAnchorChar = -1;
                ReleaseMouse(); 
                MarkDirty(); 
            }
        }

        /// <summary>
        /// Fires for any click over a link run when a handler exists, whether or not the block is
        /// selectable.
        /// </summary>
        protected override void OnMouseClick(MouseEvent e)
        {
            var url = GetLinkUrlFromLocation(e.Location);
            if (url == null || LinkClicked == null)
                return;

            LinkClicked(url);
            e.Handled = true;
        }

        /// <summary>
        /// Resets the cursor when the pointer leaves while over a link.
        /// </summary>
        protected override void OnMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);
            SetHoveredLink(null);
        }

        /// <summary>
        /// Copies the selection on Ctrl+C through the TextCopy clipboard service; other keys are
        /// left unhandled.
        /// </summary>
        protected override void OnKeyDown(KeyEvent e) 
        { 
            if (e.Control && e.Key == ControlKey.C && HasSelection) 
            { 
                TextCopy.ClipboardService.SetText(SelectedText); 
                e.Handled = true; 
            }
        }

        /// <summary>
        /// Losing focus clears any selection and repaints.
        /// </summary>
        protected override void OnLostFocus() 
        { 
            base.OnLostFocus(); 
            if (HasSelection) 
            { 
                _selectionStart = -1; 
                _selectionEnd = -1;
                _selectionAnchorChar = -1;
                MarkDirty(); 
            }
        }

        /// <summary>
        /// Keeps the anchor character selected in both directions: dragging forward, the end goes
        /// one past the pointer character; dragging backward, the start goes one past the anchor.
        /// Both ends are clamped to the last line end. Example: anchor 5 with the pointer on 9
        /// gives 5 to 10; with the pointer on 2 it gives 6 and 2, read as characters 2 to 5.
        /// </summary>
        private void UpdateSelectionFromLocation(PointF localPos)
        {
            if (_selectionAnchorChar < 0)
                return;

            int index = GetCharacterIndexFromLocation(localPos);
            int max = GetMaxSelectionIndex();

            if (index >= _selectionAnchorChar)
            {
                _selectionStart = Math.Clamp(_selectionAnchorChar, 0, max);
                _selectionEnd = Math.Clamp(index + 1, 0, max);
            }
            else
            { 
                _selectionStart = Math.Clamp(_selectionAnchorChar + 1, 0, max);
                _selectionEnd = Math.Clamp(index, 0, max);
            }
        }

        /// <summary>
        /// Decides whether the text on both sides of a wrap joins directly when copied; an empty
        /// side gives false, so a space is used.
        /// </summary>
        private static bool WrapJoinsWithoutSpace(TextLine current, TextLine next)
        {
            int previous = GetLastCodepoint(current);
            int following = GetFirstCodepoint(next);

            if (previous < 0 || following < 0)
                return false;

            return LineBreaking.AllowsBreakAnywhere(previous) || LineBreaking.AllowsBreakAnywhere(following);
        }

        /// <summary>
        /// Returns the first codepoint of the first non-empty run, combining a surrogate pair, or
        /// -1 when all runs are empty.
        /// </summary>
        private static int GetFirstCodepoint(TextLine line)
        {
            foreach (var run in line.Runs)
            {
                var text = run.Text;

                if (!string.IsNullOrEmpty(text))
                    return char.IsHighSurrogate(text[0]) && text.Length > 1 && char.IsLowSurrogate(text[1])
                        ? char.ConvertToUtf32(text[0], text[1])
                        : text[0];
            }

            return -1;
        }

        /// <summary>
        /// Mirrors GetFirstCodepoint from the other end; a lone low surrogate is returned as its
        /// char value.
        /// </summary>
        private static int GetLastCodepoint(TextLine line)
        {
            for (int r = line.Runs.Count - 1; r >= 0; r--)
            {
                var text = line.Runs[r].Text;

                if (string.IsNullOrEmpty(text))
                    continue;

                var lastChar = text[text.Length - 1];

                return char.IsLowSurrogate(lastChar) && text.Length > 1 && char.IsHighSurrogate(text[text.Length - 2])
                    ? char.ConvertToUtf32(text[text.Length - 2], lastChar)
                    : lastChar;
            }

            return -1;
        }

        /// <summary>
        /// Largest line end index; it is 0 when there are no lines, so the selection then clamps to
        /// 0.
        /// </summary>
        private int GetMaxSelectionIndex()
        {
            int max = 0;

            foreach (var line in _lines)
                max = Math.Max(max, line.OriginalStartIndex + line.Length);

            return max;
        }

        /// <summary>
        /// Repeats Draw's geometry to pick a line, clamping to the first or last line so points
        /// above or below still land on text. It then finds the run under x and measures that run's
        /// characters one at a time to find the one whose box holds x. Left of the text or on an
        /// empty line it returns the line start; right of all runs it returns the line end.
        /// </summary>
        private int GetCharacterIndexFromLocation(PointF localPos)
        {
            if (_lines.Count == 0)
                return 0;

            if (_font == null)
                return 0;

            float startX = (float)Padding.Left;
            float currentY = (float)Padding.Top - _font.Metrics.Ascent; 
            float totalTextHeight = _lines.Count * _lineHeightPixels;
            float availableHeight = (float)Bounds.Height - (float)Padding.Top - (float)Padding.Bottom;
            
            if (VerticalAlignment == VerticalAlignment.Center) 
                currentY += (availableHeight - totalTextHeight) / 2f; 
            else if (VerticalAlignment == VerticalAlignment.Bottom) 
                currentY += availableHeight - totalTextHeight;

            // currentY + Ascent is the top of the first line; dividing by the line height and
            // truncating picks the row. For example, 40 pixels down at 18 pixels per line is row
            // 2.
            float yRelativeToFirstBaseline = localPos.Y - (currentY + _font.Metrics.Ascent); 
            int lineIndex = (int)(yRelativeToFirstBaseline / _lineHeightPixels);
            
            if (lineIndex < 0) 
                lineIndex = 0; 
            if (lineIndex >= _lines.Count) 
                lineIndex = _lines.Count - 1;

            var line = _lines[lineIndex];
            float lineX = 0f;
            
            switch (TextAlignment) 
            { 
                case TextAlignment.Center: 
                    lineX = ((float)Bounds.Width - (float)Padding.Left - (float)Padding.Right - line.Width) / 2f; 
                    break;
                case TextAlignment.Right: 
                    lineX = (float)Bounds.Width - (float)Padding.Left - (float)Padding.Right - line.Width; 
                    break;
            }

            float relativeX = localPos.X - (startX + lineX + line.Indent);
            float currentWidth = 0f;
            int currentLocalCharCount = 0;
            int lineStartingIndex = line.OriginalStartIndex;
            int lineEnd = lineStartingIndex + line.Length;

            if (line.Length <= 0 || relativeX <= 0)
                return lineStartingIndex;

            foreach (var run in line.Runs)
            {
                if (string.IsNullOrEmpty(run.Text)) 
                    continue;
                
                if (relativeX < currentWidth + run.Width)
                {
                    var runFont = GetFontForRun(run);
                    float lettersWidth = 0f;
                    
                    for (int i = 0; i < run.Text.Length; i++)
                    {
                        float w = MeasureRunText(runFont, run.Text.AsSpan(i, 1));
                        if (relativeX - currentWidth < lettersWidth + w) 
                            return line.OriginalStartIndex + currentLocalCharCount + i;
                            
                        lettersWidth += w;
                    }

                    // When the per-character widths add up to less than the stored run width, the
                    // last character of the run is taken.
                    return line.OriginalStartIndex + currentLocalCharCount + run.Text.Length - 1;
                }
                
                currentWidth += run.Width;
                currentLocalCharCount += run.Text.Length;
            }

            return lineEnd;
        }

        /// <summary>
        /// Skips hit-testing when nobody listens for link clicks, so the cursor then stays an
        /// arrow.
        /// </summary>
        private void UpdateHoveredLink(PointF localPos)
        {
            var url = LinkClicked == null ? null : GetLinkUrlFromLocation(localPos);
            SetHoveredLink(url);
        }

        /// <summary>
        /// Raises CursorChanged only on a change: a pointer over a link and an arrow elsewhere.
        /// </summary>
        private void SetHoveredLink(string? url)
        {
            if (_hoveredLinkUrl == url)
                return;

            _hoveredLinkUrl = url;
            CursorChanged?.Invoke(url == null ? CursorType.Arrow : CursorType.Pointer);
        }

        /// <summary>
        /// Works like the selection hit test but without clamping, so points above, below, left or
        /// right of a line give null. It re-wraps first if the layout is stale. Run edges are
        /// inclusive, so at a shared boundary the earlier run wins.
        /// </summary>
        private string? GetLinkUrlFromLocation(PointF localPos)
        {
            if (_lines.Count == 0 || _font == null)
                return null;

            if (_textLayoutInvalid)
                ProcessTextWrapping(Bounds.Width - Padding.Left - Padding.Right);

            float startX = (float)Padding.Left;
            float currentY = (float)Padding.Top - _font.Metrics.Ascent;
            float totalTextHeight = _lines.Count * _lineHeightPixels;
            float availableHeight = (float)Bounds.Height - (float)Padding.Top - (float)Padding.Bottom;

            if (VerticalAlignment == VerticalAlignment.Center)
                currentY += (availableHeight - totalTextHeight) / 2f;
            else if (VerticalAlignment == VerticalAlignment.Bottom)
                currentY += availableHeight - totalTextHeight;

            float yRelativeToFirstBaseline = localPos.Y - (currentY + _font.Metrics.Ascent);
            int lineIndex = (int)(yRelativeToFirstBaseline / _lineHeightPixels);

            if (lineIndex < 0 || lineIndex >= _lines.Count)
                return null;

            var line = _lines[lineIndex];

            if (line.Length <= 0)
                return null;

            float lineX = 0f;

            switch (TextAlignment)
            {
                case TextAlignment.Center:
                    lineX = ((float)Bounds.Width - (float)Padding.Left - (float)Padding.Right - line.Width) / 2f;
                    break;
                case TextAlignment.Right:
                    lineX = (float)Bounds.Width - (float)Padding.Left - (float)Padding.Right - line.Width;
                    break;
            }

            float relativeX = localPos.X - (startX + lineX + line.Indent);

            if (relativeX < 0 || relativeX > line.Width)
                return null;

            float currentWidth = 0f;

            foreach (var run in line.Runs)
            {
                if (relativeX >= currentWidth && relativeX <= currentWidth + run.Width)
                    return string.IsNullOrWhiteSpace(run.LinkUrl) ? null : run.LinkUrl;

                currentWidth += run.Width;
            }

            return null;
        }

        // Html
        private void ProcessHtml()
        {
            // Lays out each parsed HTML paragraph at zero indent with a blank line between
            // paragraphs; links are drawn bold, and only links that kept a URL count as links.
            bool first = true;

            foreach (var paragraph in ParseHtml(Text))
            {
                if (!first && _lines.Count > 0)
                    AddBlankLine();

                first = false;

                var runs = new List<TextRun>(paragraph.Count);

                foreach (var run in paragraph)
                    runs.Add(new TextRun { 
                        Text = run.Text, 
                        IsBold = run.IsBold || run.LinkUrl != null, 
                        IsItalic = run.IsItalic, 
                        LinkUrl = run.LinkUrl 
                    });

                _visualLineIndent = 0f;
                LayoutParagraphRuns(runs, 0f);
            }
        }

        // HTML is parsed by hand into a deliberately tiny inline subset:
        // paragraphs, line breaks, bold / italics / links and entities. All other tags are dropped.
        internal static List<List<HtmlRun>> ParseHtml(string? html)
        {
            // Text between matched tags is entity-decoded and passed to the reader, so an encoded
            // angle bracket stays literal text instead of starting a tag. Tag names are matched
            // case-insensitively, opening and closing p or div tags both end a paragraph, and the
            // text inside unknown tags is kept. Example: a<b>bold</b> c gives one paragraph with
            // the runs "a", bold "bold" and " c".
            var reader = new HtmlReader();

            if (string.IsNullOrEmpty(html))
                return reader.Finish();

            int last = 0;

            foreach (Match tag in HtmlTag.Matches(html))
            {
                reader.Text(System.Net.WebUtility.HtmlDecode(html.Substring(last, tag.Index - last)));
                last = tag.Index + tag.Length;

                if (!tag.Groups[2].Success)
                    continue;

                bool closing = tag.Groups[1].Length > 0;

                switch (tag.Groups[2].Value.ToLowerInvariant())
                {
                    case "strong" or "b": reader.Bold(closing); break;
                    case "em" or "i": reader.Italic(closing); break;
                    // Closing anchors pop the link stack; opening ones push the parsed href, which
                    // may be null.
                    case "a": reader.Link(closing, closing ? null : ReadHref(tag.Groups[3].Value)); break;
                    case "br": reader.LineBreak(); break;
                    case "p" or "div": reader.ParagraphBreak(); break;
                }
            }

            reader.Text(System.Net.WebUtility.HtmlDecode(html.Substring(last)));
            return reader.Finish();
        }

        /// <summary>
        /// Accepts only absolute http or https URLs, after entity decoding and trimming, and
        /// returns them in normalized absolute form. Any other value gives null, so the anchor text
        /// is shown but not linked.
        /// </summary>
        private static string? ReadHref(string attributes)
        {
            var match = HtmlHref.Match(attributes);

            if (!match.Success)
                return null;

            string value = System.Net.WebUtility.HtmlDecode(
                match.Groups[1].Success ? match.Groups[1].Value :
                match.Groups[2].Success ? match.Groups[2].Value :
                match.Groups[3].Value).Trim();

            return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri.AbsoluteUri
                : null;
        }

        /// <summary>
        /// A record struct, so a run can be copied with a changed Text through a with expression.
        /// </summary>
        internal readonly record struct HtmlRun(string Text, bool IsBold, bool IsItalic, string? LinkUrl);

        /// <summary>
        /// Accumulates collapsed text in _text and turns it into a run whenever styling may change.
        /// Bold and italic are tracked as nesting counters and links as a stack, so the innermost
        /// link applies. ParagraphBreak closes paragraphs, and Finish closes the last one.
        /// </summary>
        private sealed class HtmlReader
        {
            private readonly List<List<HtmlRun>> _paragraphs = new List<List<HtmlRun>>();
            private readonly StringBuilder _text = new StringBuilder();
            private readonly Stack<string?> _links = new Stack<string?>();
            private List<HtmlRun> _runs = new List<HtmlRun>();
            private int _bold;
            private int _italic;
            /// <summary>
            /// Starts true so leading whitespace in a paragraph is dropped.
            /// </summary>
            private bool _afterSpace = true;

            /// <summary>
            /// Collapses each stretch of whitespace to a single space, also across tag boundaries,
            /// since _afterSpace outlives each call.
            /// </summary>
            public void Text(string text)
            {
                foreach (char c in text)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        if (!_afterSpace)
                        {
                            _text.Append(' ');
                            _afterSpace = true;
                        }
                    }
                    else
                    {
                        _text.Append(c);
                        _afterSpace = false;
                    }
                }
            }

            public void Bold(bool closing)
            {
                FlushText();
                // Clamped at zero so a stray closing tag cannot cancel a later opening one.
                _bold = Math.Max(0, _bold + (closing ? -1 : 1));
            }

            public void Italic(bool closing)
            {
                FlushText();
                _italic = Math.Max(0, _italic + (closing ? -1 : 1));
            }

            public void Link(bool closing, string? url)
            {
                FlushText();

                if (!closing)
                    _links.Push(url);
                else if (_links.Count > 0)
                    _links.Pop();
            }

            /// <summary>
            /// Trims the space before the break so lines do not end in one. The "\n" run later
            /// becomes a forced line break, and resetting _afterSpace drops leading spaces on the
            /// next line.
            /// </summary>
            public void LineBreak()
            {
                FlushText();
                TrimTrailingSpace();

                if (_runs.Count > 0 && _runs[_runs.Count - 1].Text == "\n")
                {
                    // A break directly after a break is the blank paragraph spacing RSS text usually carries.
                    _runs.RemoveAt(_runs.Count - 1);
                    ParagraphBreak();
                    return;
                }

                _runs.Add(new HtmlRun("\n", false, false, null));
                _afterSpace = true;
            }

            /// <summary>
            /// Drops leading and trailing break runs and keeps the paragraph only if runs remain,
            /// so empty or repeated p tags add no empty paragraphs.
            /// </summary>
            public void ParagraphBreak()
            {
                FlushText();
                TrimTrailingSpace();

                while (_runs.Count > 0 && _runs[_runs.Count - 1].Text == "\n")
                    _runs.RemoveAt(_runs.Count - 1);

                while (_runs.Count > 0 && _runs[0].Text == "\n")
                    _runs.RemoveAt(0);

                if (_runs.Count > 0)
                    _paragraphs.Add(_runs);

                _runs = new List<HtmlRun>();
                _afterSpace = true;
            }

            /// <summary>
            /// Meant to be called once after all input; it closes the pending paragraph.
            /// </summary>
            public List<List<HtmlRun>> Finish()
            {
                ParagraphBreak();
                return _paragraphs;
            }

            /// <summary>
            /// Merges into the previous run when styling and link match, but never into a "\n" run,
            /// so breaks stay detectable by LineBreak and ParagraphBreak.
            /// </summary>
            private void FlushText()
            {
                if (_text.Length == 0)
                    return;

                var run = new HtmlRun(_text.ToString(), _bold > 0, _italic > 0,
                    _links.Count > 0 ? _links.Peek() : null);

                _text.Clear();

                if (_runs.Count > 0)
                {
                    var last = _runs[_runs.Count - 1];

                    if (last.Text != "\n" && last.IsBold == run.IsBold && last.IsItalic == run.IsItalic &&
                        last.LinkUrl == run.LinkUrl)
                    {
                        _runs[_runs.Count - 1] = last with { Text = last.Text + run.Text };
                        return;
                    }
                }

                _runs.Add(run);
            }

            /// <summary>
            /// Removes trailing spaces from the last run, and removes the run itself if nothing
            /// remains; break runs end in no space and are left untouched.
            /// </summary>
            private void TrimTrailingSpace()
            {
                if (_runs.Count == 0 || !_runs[_runs.Count - 1].Text.EndsWith(" "))
                    return;

                var last = _runs[_runs.Count - 1];
                string text = last.Text.TrimEnd(' ');

                if (text.Length == 0)
                    _runs.RemoveAt(_runs.Count - 1);
                else
                    _runs[_runs.Count - 1] = last with { Text = text };
            }
        }

        /// <summary>
        /// One laid-out line. Runs is owned by the line, Width sums the run widths without Indent,
        /// and OriginalStartIndex with Length places the line in the laid-out character index
        /// space.
        /// </summary>
        private struct TextLine 
        { 
            public List<TextRun> Runs; 
            public float Width; 
            public int OriginalStartIndex; 
            public int Length; 
            public float Indent; 
        }

        /// <summary>
        /// One styled span. Width is its measured advance in the run's font, and a null LinkUrl
        /// means it is not a link.
        /// </summary>
        private struct TextRun 
        { 
            public string Text; 
            public bool IsBold; 
            public bool IsItalic;
            public bool IsCode;
            public string? LinkUrl; 
            public float Width; 
        }
    }
}
