/*
 * Chat message bubble: a rounded, shadowed panel holding one selectable TextBlock, aligned right
 * for user messages and left otherwise, with its colour taken from StyleManager by the same flag.
 * Text is normalised before display. For every message, line endings become LF and trailing
 * whitespace is trimmed. Non-user messages also get sentence-start capitalisation and a standalone
 * i turned into I, with code spans and fences left untouched. Measure limits the text to 90% of
 * the available width, falling back to the parent's width or 600 when that width is unbounded, and
 * Arrange places the text inside the padding.
 */
using syrarix.UI.Core;
using SkiaSharp;
using System;
using System.Drawing;
using System.Text;

namespace syrarix.UI.Controls
{
    public class ChatBubble : Panel
    {
        private readonly TextBlock _textBlock;
        private readonly bool _isUser;

        public ChatBubble(string message, bool isUser)
        {
            _isUser = isUser;
            BackgroundColor = _isUser ? StyleManager.GetColor(ColorKey.ButtonOn) : StyleManager.GetColor(ColorKey.ButtonOff);
            CornerRadius = 8f;
            Padding = new Padding(6f, 3f);
            EnableDropShadow = true;
            ShadowDy = 1f;
            ShadowColor = StyleManager.GetColor(ColorKey.PanelShadow);

            HorizontalAlignment = _isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;

            _textBlock = new TextBlock(NormalizeMessage(message, _isUser))
            {
                Color = ColorKey.Text,
                LineHeightMultiplier = 1.3f,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsSelectable = true,
                Padding = new Padding(0f)
            };

            AddChild(_textBlock);
        }

        public void UpdateText(string message)
        {
            var normalized = NormalizeMessage(message, _isUser);
            // Skips the update when normalisation yields the text already shown, avoiding a
            // redundant MarkDirty.
            if (_textBlock.Text == normalized)
                return;

            _textBlock.Text = normalized;
            MarkDirty();
        }

        private static string NormalizeMessage(string? message, bool isUser)
        {
            // CRLF is replaced before lone CR, so a Windows line ending becomes one LF rather than
            // two.
            var normalized = (message ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .TrimEnd();

            if (isUser)
                return normalized;

            return NormalizeAssistantSentenceCasing(normalized);
        }

        private static string NormalizeAssistantSentenceCasing(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var output = new StringBuilder(text.Length);
            bool atSentenceStart = true;
            bool inCodeFence = false;
            bool inInlineCode = false;

            for (int i = 0; i < text.Length; i++)
            {
                // A triple backtick toggles fenced mode; i += 2 plus the loop increment consumes
                // all three characters.
                if (IsFenceStart(text, i))
                {
                    inCodeFence = !inCodeFence;
                    output.Append("```");
                    i += 2;
                    atSentenceStart = false;
                    continue;
                }

                char ch = text[i];

                // Single backticks only count outside fences, so backticks inside a fenced block
                // are copied as ordinary characters.
                if (!inCodeFence && ch == '`')
                {
                    inInlineCode = !inInlineCode;
                    output.Append(ch);
                    atSentenceStart = false;
                    continue;
                }

                if (inCodeFence || inInlineCode)
                {
                    output.Append(ch);
                    continue;
                }

                // Every newline starts a new sentence, so the first word of each line, such as a
                // list item, is capitalised.
                if (ch == '\n')
                {
                    output.Append(ch);
                    atSentenceStart = true;
                    continue;
                }

                if (char.IsWhiteSpace(ch))
                {
                    output.Append(ch);
                    continue;
                }

                // List markers, headings, quotes and numbering such as 1. or - pass through
                // without clearing the sentence start, so 1. hello becomes 1. Hello.
                if (atSentenceStart && IsMarkdownPrefixCharacter(ch))
                {
                    output.Append(ch);
                    continue;
                }

                if (atSentenceStart && IsOpeningPunctuation(ch))
                {
                    output.Append(ch);
                    continue;
                }

                // Checked before the sentence-start rule, so a lone i is uppercased anywhere
                // outside code, including contractions such as i'm or i've.
                if (ch == 'i' && IsFirstPersonPronoun(text, i))
                {
                    output.Append('I');
                    atSentenceStart = false;
                    continue;
                }

                // Words with an underscore and the single word excluded in ShouldCapitalizeWordAt
                // stay lowercase. A start that is already uppercase falls through, is appended as
                // is and clears the flag.
                if (atSentenceStart && char.IsLower(ch) && ShouldCapitalizeWordAt(text, i))
                {
                    output.Append(char.ToUpperInvariant(ch));
                    atSentenceStart = false;
                    continue;
                }

                output.Append(ch);

                // The terminator is appended first; setting the flag then makes the next word
                // after the following whitespace get capitalised.
                if (ShouldStartSentenceAfterTerminator(text, i))
                {
                    atSentenceStart = true;
                    continue;
                }

                if (!char.IsWhiteSpace(ch))
                    atSentenceStart = false;
            }

            return output.ToString();
        }

        private static bool IsFenceStart(string text, int index)
        {
            return index + 2 < text.Length &&
                   text[index] == '`' &&
                   text[index + 1] == '`' &&
                   text[index + 2] == '`';
        }

        private static bool IsMarkdownPrefixCharacter(char ch)
        {
            return ch == '#' || ch == '>' || ch == '-' || ch == '*' || ch == '+' || ch == '•' ||
                   char.IsDigit(ch) || ch == '.' || ch == ')' || ch == ':' || ch == ';';
        }

        private static bool IsOpeningPunctuation(char ch)
        {
            return ch == '"' || ch == '\'' || ch == '(' || ch == '[' || ch == '{' || ch == '‘' || ch == '“';
        }

        /// <summary>
        /// A '.', '!' or '?' ends a sentence only when followed, after any closing quotes or
        /// brackets, by whitespace or the end of the text. Example: done.) next ends a sentence,
        /// v1.2 does not.
        /// </summary>
        private static bool ShouldStartSentenceAfterTerminator(string text, int index)
        {
            char ch = text[index];
            if (ch != '.' && ch != '!' && ch != '?')
                return false;

            if (ch == '.')
            {
                // A dot between letters or digits, as in 3.14 or file.txt, is part of a token, not
                // a sentence end.
                bool touchesLetterOrDigitBefore = index > 0 && char.IsLetterOrDigit(text[index - 1]);
                bool touchesLetterOrDigitAfter = index + 1 < text.Length && char.IsLetterOrDigit(text[index + 1]);
                if (touchesLetterOrDigitBefore && touchesLetterOrDigitAfter)
                    return false;

                // Catches the final dot of abbreviations like e.g. or i.e., whose character two
                // places back is also a dot.
                if (index >= 2 && text[index - 2] == '.' && char.IsLetter(text[index - 1]))
                    return false;
            }

            int next = index + 1;
            while (next < text.Length && IsClosingPunctuation(text[next]))
                next++;

            return next >= text.Length || char.IsWhiteSpace(text[next]);
        }

        private static bool IsClosingPunctuation(char ch)
        {
            return ch == '"' || ch == '\'' || ch == ')' || ch == ']' || ch == '}' || ch == '’' || ch == '”';
        }

        private static bool IsFirstPersonPronoun(string text, int index)
        {
            // The i must not follow a letter, digit or underscore, so the i in hi or x_i is left
            // alone.
            if (!IsWordBoundaryBefore(text, index))
                return false;

            // An i at the very end of the text counts as the pronoun.
            if (index + 1 >= text.Length)
                return true;

            char next = text[index + 1];
            bool boundaryAfter = IsWordBoundaryAfter(text, index + 1);
            bool contraction = (next == '\'' || next == '’') &&
                               index + 2 < text.Length &&
                               char.IsLetter(text[index + 2]);

            return boundaryAfter || contraction;
        }

        /// <summary>
        /// Collects the run of letters, digits and underscores starting at index to decide whether
        /// that word may be capitalised.
        /// </summary>
        private static bool ShouldCapitalizeWordAt(string text, int index)
        {
            int end = index;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                end++;

            string word = text[index..end];
            if (word.Length == 0)
                return false;

            // Underscored words such as snake_case names are left as written.
            if (word.Contains('_'))
                return false;

            // The comparison ignores case, so this word is never capitalised at a sentence start.
            return !word.Equals("syrarix", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWordBoundaryBefore(string text, int index)
        {
            return index == 0 || !IsWordCharacter(text[index - 1]);
        }

        private static bool IsWordBoundaryAfter(string text, int index)
        {
            return index >= text.Length || !IsWordCharacter(text[index]);
        }

        private static bool IsWordCharacter(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_';
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }
            var shadow = GetShadowPadding();
            float maxWidth = availableSize.Width;
            // Unbounded or very large widths fall back to the parent's current width, or to 600 if
            // there is no parent or it has no width yet.
            if (float.IsInfinity(maxWidth) || maxWidth > 10000f)
            {
                maxWidth = Parent != null && Parent.Bounds.Width > 0 ? Parent.Bounds.Width : 600f; // Fallback limit
            }
            // The text gets 90% of the width less padding and shadow; e.g. 400 wide with 6 padding
            // per side and no shadow leaves 400 * 0.9 - 12 = 348.
            float availableWidth = maxWidth * 0.9f - Padding.Left - Padding.Right - shadow.Left - shadow.Right;
            _textBlock.Measure(new SizeF(availableWidth, float.PositiveInfinity));
            
            float totalW = _textBlock.DesiredSize.Width + Padding.Left + Padding.Right + shadow.Left + shadow.Right;
            float totalH = _textBlock.DesiredSize.Height + Padding.Top + Padding.Bottom + shadow.Top + shadow.Bottom;
            // Adds 2 to the width and rounds both sizes up to whole pixels; e.g. a total width of
            // 100.3 becomes 103.
            DesiredSize = new SizeF((float)Math.Ceiling(totalW + 2f), (float)Math.Ceiling(totalH));
        }

        public override void Arrange(RectangleF finalRect)
        {
            base.Arrange(finalRect);
            var shadow = GetShadowPadding();
            // The text block gets the final size minus padding and shadow on both sides,
            // positioned at the padding's top-left corner.
            _textBlock.Arrange(new RectangleF(
                Padding.Left,
                Padding.Top,
                finalRect.Width - Padding.Left - Padding.Right - shadow.Left - shadow.Right,
                finalRect.Height - Padding.Top - Padding.Bottom - shadow.Top - shadow.Bottom));
        }
    }
}
