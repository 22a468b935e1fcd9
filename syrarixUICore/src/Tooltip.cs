/*
 * Describes tooltips as content factories plus placement and timing, and builds common definitions
 * and content controls. A definition has a basic stage, an extended stage, or both. Which stages
 * exist decides whether the tooltip is enabled and whether a countdown between stages is used, and
 * the factory lambdas below build a new content control on each call.
 */
using System.Drawing;
using syrarix.Data;

namespace syrarix.UI.Core
{
    public sealed class TooltipDefinition
    {
        /// <summary>
        /// A definition with neither factory is not enabled.
        /// </summary>
        public Func<Control>? BasicContentFactory { get; set; }
        public Func<Control>? ExtendedContentFactory { get; set; }
        /// <summary>
        /// Internal flags that default to false; none of the TooltipFactory methods set them.
        /// </summary>
        internal bool ReuseBasicContentInstance { get; set; }
        internal bool ReuseExtendedContentInstance { get; set; }
        public Anchor Anchor { get; set; }
        public SizeF Offset { get; set; } = SizeF.Empty;
        /// <summary>
        /// The defaults of 350 and 2000 match the default arguments of the factory methods below.
        /// </summary>
        public int ShowDelay { get; set; } = 350;
        public int ExtendDelay { get; set; } = 2000;
        public float? BasicMaxWidth { get; set; }
        /// <summary>
        /// Only the extended stage has a default width cap.
        /// </summary>
        public float? ExtendedMaxWidth { get; set; } = 300f;

        public bool HasBasicStage => BasicContentFactory != null;
        public bool HasExtendedStage => ExtendedContentFactory != null;
        public bool IsEnabled => HasBasicStage || HasExtendedStage;
        public bool UsesProgressCountdown => HasBasicStage && HasExtendedStage;
    }

    public static class TooltipFactory
    {
        public static TooltipDefinition Basic(
            Func<Control> basicContentFactory,
            Anchor anchor = Anchor.BottomLeft,
            SizeF? offset = null,
            int showDelay = 350)
        {
            return new TooltipDefinition
            {
                BasicContentFactory = basicContentFactory,
                Anchor = anchor,
                Offset = offset ?? SizeF.Empty,
                ShowDelay = showDelay
            };
        }

        public static TooltipDefinition BasicText(
            string text,
            Anchor anchor = Anchor.BottomLeft,
            SizeF? offset = null,
            int showDelay = 350)
        {
            // The lambda captures the text, so each call to the factory builds a new Label with
            // the same text.
            return Basic(() => CreateTextContent(text), anchor, offset, showDelay);
        }

        public static TooltipDefinition Staged(
            Func<Control> basicContentFactory,
            Func<Control> extendedContentFactory,
            Anchor anchor = Anchor.BottomLeft,
            SizeF? offset = null,
            int showDelay = 350,
            int extendDelay = 2000)
        {
            return new TooltipDefinition
            {
                BasicContentFactory = basicContentFactory,
                ExtendedContentFactory = extendedContentFactory,
                Anchor = anchor,
                Offset = offset ?? SizeF.Empty,
                ShowDelay = showDelay,
                ExtendDelay = extendDelay
            };
        }

        /// <summary>
        /// Read-only Label in the ToolTip font, vertically centered.
        /// </summary>
        public static Control CreateTextContent(string text)
        {
            return new Label(text)
            {
                Font = LabelFont.ToolTip,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Padding(1f, 0f),
                IsEditable = false
            };
        }

        /// <summary>
        /// Same layout as CreateTextContent, but built on a TextBlock with a font chosen by the
        /// caller.
        /// </summary>
        public static Control CreateWrappedTextContent(string text, LabelFont font = LabelFont.ToolTip)
        {
            return new syrarix.UI.Controls.TextBlock(text)
            {
                Font = font,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Padding(1f, 0f)
            };
        }

        /// <summary>
        /// Stacks the entry title in Header2 above its summary, which is shown as wrapped tooltip
        /// text, with 6 units of spacing between them.
        /// </summary>
        public static Control CreateDocumentationContent(DocumentationEntry entry)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6f,
                ChildAlignment = LayoutAlignment.Start,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            panel.AddChild(new Label(entry.Title)
            {
                Font = LabelFont.Header2,
                IsEditable = false
            });

            panel.AddChild(CreateWrappedTextContent(entry.Summary, LabelFont.ToolTip));
            return panel;
        }
    }
}
