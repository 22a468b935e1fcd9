using System;
using System.Drawing;
using syrarix.UI.Controls;

namespace syrarix.UI.Core;

/// <summary>
/// "Label  value" property line of the asset panels. The label is laid out in a
/// left-aligned area whose width can be shared between sibling rows, and the value fills the
/// rest. When the row is too narrow to give the value its minimum width, the label is
/// stacked above the value.
/// </summary>
internal sealed class AssetPropertyRow : Panel
{
    private const float HorizontalGap = 8f;
    private const float VerticalGap = 2f;
    private const float MinValueWidth = 100f;

    private bool _stacked;

    /// <summary>The "Label:" caption, exposed so panels can localize it after construction.</summary>
    internal TextBlock Caption { get; }
    internal Control Value { get; }

    /// <summary>
    /// Width of the label area. Set it to the largest natural label width of the section so
    /// that all rows in the panel share it.
    /// </summary>
    internal float LabelWidth { get; set; } = 77f;

    internal AssetPropertyRow(string label, Control value)
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Caption = new TextBlock(label)
        {
            Font = LabelFont.Default,
            VerticalAlignment = VerticalAlignment.Center
        };
        Value = value;
        AddChild(Caption);
        AddChild(Value);
    }

    /// <summary>Width the label needs on its own (for the section to compute the shared width).</summary>
    internal float MeasureLabelWidth()
    {
        Caption.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        return MathF.Ceiling(Caption.DesiredSize.Width);
    }

    public override void Measure(SizeF availableSize)
    {
        // Unbounded width (e.g. inside a scroll viewer) is treated as exactly the side-by-side
        // threshold, so the row never stacks and reports a finite width.
        float width = float.IsFinite(availableSize.Width)
            ? Math.Max(0, availableSize.Width)
            : LabelWidth + HorizontalGap + MinValueWidth;
        // With the default LabelWidth of 77 the threshold is 77 + 8 + 100 = 185; any width below
        // that stacks the caption above the value.
        _stacked = width < LabelWidth + HorizontalGap + MinValueWidth;

        Caption.Measure(new SizeF(_stacked ? width : LabelWidth, float.PositiveInfinity));
        float valueWidth = _stacked ? width : Math.Max(0, width - LabelWidth - HorizontalGap);
        // A fixed-height value is measured at that height instead of the available height.
        Value.Measure(new SizeF(valueWidth, Value.FixedHeight ?? availableSize.Height));

        float valueHeight = Value.FixedHeight ?? Value.DesiredSize.Height;
        DesiredSize = new SizeF(
            width,
            _stacked ? Caption.DesiredSize.Height + VerticalGap + valueHeight
                     : Math.Max(Caption.DesiredSize.Height, valueHeight));
    }

    public override void Arrange(RectangleF finalRect)
    {
        // Re-measures with the final size so _stacked matches the arranged width, which can differ
        // from the width last passed to Measure.
        Measure(finalRect.Size);
        Bounds = finalRect;

        float captionHeight = Caption.DesiredSize.Height;
        float valueHeight = Value.FixedHeight ?? Value.DesiredSize.Height;

        if (_stacked)
        {
            // Stacked children start at x = 0 and take the whole row width; LabelWidth is ignored.
            Caption.Arrange(new RectangleF(0, 0, Math.Max(0, Bounds.Width), captionHeight));
            Value.Arrange(new RectangleF(0, captionHeight + VerticalGap, Math.Max(0, Bounds.Width), valueHeight));
        }
        else
        {
            // Both children are centered vertically in the row, so a taller value does not pull
            // the caption to the top.
            Caption.Arrange(new RectangleF(0, (Bounds.Height - captionHeight) / 2, LabelWidth, captionHeight));
            Value.Arrange(new RectangleF(LabelWidth + HorizontalGap, (Bounds.Height - valueHeight) / 2,
                Math.Max(0, Bounds.Width - LabelWidth - HorizontalGap), valueHeight));
        }
    }
}
