/*
 * Holds one outliner entry: an asset kind, a subcategory string, and a toggle button labelled with
 * that subcategory and styled as a left-aligned, full-width row 22 points tall.
 */
using System.Drawing;
using System.Reactive;
using System.Reactive.Subjects;
using syrarix.Data;
using SkiaSharp;
using static syrarix.UI.Core.Common.Helpers;

namespace syrarix.UI.Core
{
    /// <summary>One leaf row of the outliner: a text-only toggle for a (kind, subcategory) pair.</summary>
    internal sealed class AssetOutlinerRow
    {
        public AssetOutlinerRow(AssetKind kind, string subcategory)
        {
            Kind = kind;
            Subcategory = subcategory;
            // The hover colour is read from StyleManager once, at construction, and nothing in
            // this class updates it afterwards.
            Button = new Button(subcategory, null)
            {
                IsToggle = true,
                Font = LabelFont.Default,
                TextAlignment = TextAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = 22f,
                Padding = new Padding(22f, 3f, 6f, 3f),
                OffColor = SKColors.Transparent,
                OffHoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover)
            };
        }

        public AssetKind Kind { get; }
        public string Subcategory { get; }
        public Button Button { get; }
    }
}
