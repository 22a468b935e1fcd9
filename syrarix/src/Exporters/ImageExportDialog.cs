/*
 * Builds the export dialog that lets the user pick a free "Preview" or a paid "Final" export, and
 * holds the helpers that size exported images and their text. Build stacks a two-segment toggle,
 * an optional top banner, a price and feature row, either a credit note or an optional bottom
 * banner, and Cancel/Export buttons. It returns the panel with its measured height. The toggle's
 * binding drives everything after that: each change rewrites the price and feature labels, shows
 * or hides the banners or credit note, and reports the new height through onHeightChanged.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using syrarix.Core;
using syrarix.Data;
using syrarix.UI;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using SkiaSharp;
using CoreLabel = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;

namespace syrarix.Exporters
{
    /// <summary>
    /// Modal dialog for choosing between the free preview export and the paid final export.
    /// </summary>
    internal static class ExportTierDialog
    {
        /// <summary>
        /// Width used to measure the dialog's height, both for the returned height and for every
        /// height reported after a tier change.
        /// </summary>
        internal const int DialogWidth = 420;
        private const float Gap = 10f;
        private const float OfferPadding = 10f;
        private const float BannerSpacing = 6f;
        private const string FreePrice = "0€";

        /// <summary>
        /// The two feature lists may differ in length; one shared set of labels sized to the longer
        /// list serves both tiers.
        /// </summary>
        private static readonly string[] FreeDetails = { "PDF with watermarks", "No editing" };
        private static readonly string[] PaidDetails = { "Unlimited exports per location", "Editable PDF & Rhino Layout", "InDesign package" };

        internal static (Panel Panel, double Height) Build(bool initialFreeTier, Action<bool> onConfirm, Action onCancel, Action<double> onHeightChanged = null, syrarix.License.ReportAccess reportAccess = null)
        {
            var offer = ReportTierOffer.Current;
            // A missing reportAccess counts as having no credits. With credits, the banners are
            // never built and the paid price reads "1 credit".
            bool useCredit = reportAccess?.HasCredits == true;
            var panel = new StackPanel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.Surface),
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Padding(20),
                Spacing = 10,
                IsScrollable = false
            };
            // 0 stands for the free Preview tier and 1 for the paid Final tier, so initialFreeTier
            // true starts the toggle on Preview.
            var tierBinding = new NumericalBinding { CurrentValue = initialFreeTier ? 0d : 1d, MinValue = 0d, MaxValue = 1d };
            var tierToggle = new SegmentedToggle(tierBinding,
                new CoreLabel("Preview") { Font = LabelFont.Default, IsEditable = false },
                new CoreLabel("Final") { Font = LabelFont.Default, IsEditable = false })
            { FixedHeight = Settings.SliderHeight };
            panel.AddChild(tierToggle);
            var banners = new System.Collections.Generic.List<Control>(2);
            // One timestamp serves both banner lookups, so the top and bottom banners are chosen
            // for the same instant.
            var now = DateTimeOffset.UtcNow;
            // Null when a credit will be used, when no banner is active, or when the banner has
            // neither an image nor text.
            var top = useCredit ? null : BuildBanner(offer.ActiveBanner(ReportTierBannerPlacement.Top, now));
            if (top != null) { panel.AddChild(top); banners.Add(top); }
            var priceLabel = new CoreLabel(FreePrice) { Font = LabelFont.Large, IsEditable = false };
            // With two free and three paid lines this makes three labels; for the free tier the
            // third stays hidden.
            var detailLabels = new CoreLabel[Math.Max(FreeDetails.Length, PaidDetails.Length)];
            var details = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 2,
                IsScrollable = false
            };
            for (int i = 0; i < detailLabels.Length; i++)
            {
                detailLabels[i] = new CoreLabel(string.Empty) { Font = LabelFont.Small, IsEditable = false };
                details.AddChild(detailLabels[i]);
            }
            // Both tiers are measured at their natural size and the taller result becomes the
            // row's floor, so switching tiers does not change the row's height.
            var measure = new SizeF(float.PositiveInfinity, float.PositiveInfinity);
            float rowHeight = 0f;
            foreach (bool free in new[] { true, false })
            {
                ApplyTier(free);
                details.Measure(measure);
                rowHeight = Math.Max(rowHeight, details.DesiredSize.Height);
            }
            // The loop leaves the paid tier applied, so the initial tier must be applied again.
            ApplyTier(initialFreeTier);
            var offerRow = new OfferRow(priceLabel, details)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Padding(0f, OfferPadding, 0f, OfferPadding),
                MinContentHeight = rowHeight
            };
            panel.AddChild(offerRow);
            // Shown instead of the banners when the export will use a credit.
            Control creditNote = null;
            if (useCredit)
            {
                // PoolScope values other than "organization" are shown as the personal pool. The
                // note starts hidden for the free tier.
                creditNote = new syrarix.UI.Controls.TextBlock(
                    $"{reportAccess.RemainingReports} reports available in your {(reportAccess.PoolScope == "organization" ? "organization" : "personal")} pool. One credit unlocks this location for future exports.")
                { HorizontalAlignment = HorizontalAlignment.Center, Visible = !initialFreeTier };
                panel.AddChild(creditNote);
            }
            var bottom = useCredit ? null : BuildBanner(offer.ActiveBanner(ReportTierBannerPlacement.Bottom, now));
            if (bottom != null) { panel.AddChild(bottom); banners.Add(bottom); }
            // Banners are shown only while the paid tier is selected.
            foreach (var banner in banners)
                banner.Visible = !initialFreeTier;
            // Only CurrentValue changes matter. Showing or hiding banners changes the panel's
            // height, so the layout is marked dirty, a relayout is requested, and the caller gets
            // the new height.
            tierBinding.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                    return;
                bool free = IsFreeSelected();
                ApplyTier(free);
                if (creditNote != null)
                    creditNote.Visible = !free;
                foreach (var banner in banners)
                    banner.Visible = !free;
                panel.MarkDirty();
                panel.NeedsLayout?.Invoke();
                onHeightChanged?.Invoke(MeasureHeight());
            };

            var btnExport = new Button("Export", null)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4,
                Font = LabelFont.Bold,
                OffColor = StyleManager.GetColor(ColorKey.AccentMuted),
                OffHoverColor = StyleManager.GetColor(ColorKey.AccentMutedHover)
            };
            // onConfirm receives true when Preview is selected and false for Final.
            btnExport.Clicked.Subscribe(_ => onConfirm(IsFreeSelected()));
            var btnCancel = new Button("Cancel", null)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FixedHeight = Settings.SliderHeight,
                CornerRadius = 4,
                Font = LabelFont.Default
            };
            btnCancel.Clicked.Subscribe(_ => onCancel());
            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = Settings.ContentSpacing
            };
            buttonRow.AddChild(btnCancel);
            buttonRow.AddChild(btnExport);
            panel.AddChild(buttonRow);
            // The initial height is measured at DialogWidth with no height limit, after all
            // children have been added.
            return (panel, MeasureHeight());
            double MeasureHeight()
            {
                panel.Measure(new SizeF(DialogWidth, float.PositiveInfinity));
                return panel.DesiredSize.Height;
            }
            // The cast truncates, so only a value of 1 or more counts as the paid tier.
            bool IsFreeSelected() => (int)tierBinding.CurrentValue == 0;
            void ApplyTier(bool free)
            {
                // Free tier shows "0€", paid shows "1 credit" when credits exist, otherwise the
                // offer's paid price.
                priceLabel.Text = free ? FreePrice : (useCredit ? "1 credit" : offer.PaidPrice);
                var lines = free ? FreeDetails : PaidDetails;
                for (int i = 0; i < detailLabels.Length; i++)
                {
                    // Labels past the end of the current list are hidden and emptied, e.g. the
                    // third label on the free tier.
                    detailLabels[i].Visible = i < lines.Length;
                    detailLabels[i].Text = i < lines.Length ? lines[i] : string.Empty;
                }
            }
        }

        /// <summary>A banner image with optional text under it.</summary>
        private static Control BuildBanner(ReportTierBanner banner)
        {
            // A null return tells Build to add no banner at that position.
            if (banner == null)
                return null;
            var image = banner.LoadCachedImage();
            if (image == null && banner.Text == null)
                return null;
            var column = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = BannerSpacing,
                IsScrollable = false
            };
            if (image != null)
            {
                column.AddChild(new BannerImage
                {
                    Bitmap = image,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }
            if (banner.Text != null)
            {
                var text = new syrarix.UI.Controls.TextBlock(banner.Text)
                {
                    Markup = banner.Format,
                    Font = LabelFont.Default,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // Links clicked in the banner text go through OpenLink's scheme check.
                text.LinkClicked += OpenLink;
                column.AddChild(text);
            }
            return column;
        }

        /// <summary>Opens an absolute http or https link in the default browser; other links are ignored.</summary>
        private static void OpenLink(string url)
        {
            // Relative URLs and schemes other than http and https are dropped without any action.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return;
            // Any exception from starting the browser is caught and dropped, so a failed launch
            // does not reach the dialog.
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The banner image, scaled to the width it is laid out at, with its height capped.</summary>
        private sealed class BannerImage : BitmapPanel
        {
            /// <summary>
            /// Height cap in layout units for the banner image.
            /// </summary>
            private const float MaxHeight = 180;

            public override void Measure(SizeF availableSize)
            {
                var bitmap = Bitmap;
                // A hidden control or a missing or zero-sized bitmap takes no space.
                if (!Visible || bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
                {
                    DesiredSize = SizeF.Empty;
                    return;
                }
                // The image fills the offered width and keeps its aspect ratio until the cap
                // applies. For example, an 800×400 bitmap at width 420 would be 210 high, so it is
                // capped to 180. The width is not reduced when the cap applies.
                float width = float.IsInfinity(availableSize.Width) ? bitmap.Width : availableSize.Width;
                float height = Math.Min(MaxHeight, width * bitmap.Height / bitmap.Width);
                DesiredSize = new SizeF(width, height);
            }
        }

        /// <summary>Two columns: the left one takes a fixed share of the width with the price
        /// centred in it, the right one holds the feature list.</summary>
        private sealed class OfferRow : Panel
        {
            private const float LeftShare = 0.4f;
            private readonly Control _left;
            private readonly Control _right;

            /// <summary>Floor for the content height, so the row keeps its height when switching tiers.</summary>
            internal float MinContentHeight { get; set; }

            /// <summary>
            /// Both columns become children of the row, left first.
            /// </summary>
            internal OfferRow(Control left, Control right)
            {
                _left = left;
                _right = right;
                AddChild(left);
                AddChild(right);
            }

            public override void Measure(SizeF availableSize)
            {
                if (!Visible)
                {
                    DesiredSize = SizeF.Empty;
                    return;
                }
                // Children are measured without limits, so their desired sizes are their natural
                // sizes.
                var unbounded = new SizeF(float.PositiveInfinity, float.PositiveInfinity);
                _left.Measure(unbounded);
                _right.Measure(unbounded);
                // With no width limit the row asks for both children side by side plus horizontal
                // padding; otherwise it takes the full width it is offered.
                float width = float.IsInfinity(availableSize.Width)
                    ? _left.DesiredSize.Width + _right.DesiredSize.Width + Padding.Left + Padding.Right
                    : availableSize.Width;
                // MinContentHeight keeps the row at least as tall as the tallest tier measured in
                // Build.
                float height = Math.Max(MinContentHeight, Math.Max(_left.DesiredSize.Height, _right.DesiredSize.Height));
                DesiredSize = new SizeF(width, height + Padding.Top + Padding.Bottom);
            }

            public override void Arrange(RectangleF finalRect)
            {
                if (!Visible)
                    return;
                Bounds = finalRect;
                // Padding larger than the rectangle yields zero-sized content rather than negative
                // sizes.
                float width = Math.Max(0f, finalRect.Width - Padding.Left - Padding.Right);
                float height = Math.Max(0f, finalRect.Height - Padding.Top - Padding.Bottom);
                // The left column gets 40% of the content width; for example 380 wide gives 152.
                float leftWidth = width * LeftShare;
                var left = _left.DesiredSize;
                // The price is centred in the left column both across and down, at its desired
                // size.
                _left.Arrange(new RectangleF(
                    Padding.Left + (leftWidth - left.Width) / 2f,
                    Padding.Top + (height - left.Height) / 2f,
                    left.Width, left.Height));
                var right = _right.DesiredSize;
                // The feature list starts right after the left column and is centred vertically.
                // Its width is clipped to the remaining space.
                _right.Arrange(new RectangleF(
                    Padding.Left + leftWidth,
                    Padding.Top + (height - right.Height) / 2f,
                    Math.Min(right.Width, width - leftWidth), right.Height));
            }
        }
    }

    /// <summary>Pixel-width policy for image exports.</summary>
    internal static class ImageExportResolution
    {
        public const int MinWidth = 640;
        public const int MaxWidth = 7680;

        /// <summary>
        /// Export widths always fall between 640 and 7680 pixels.
        /// </summary>
        public static int Clamp(int width) => Math.Clamp(width, MinWidth, MaxWidth);

        /// <summary>
        /// The default is twice the viewport width, clamped. For example 1000 gives 2000, and 200
        /// gives 400, which rises to 640. A zero or negative viewport width is treated as 1.
        /// </summary>
        public static int DefaultWidth(int viewportWidth) => Clamp(Math.Max(1, viewportWidth) * 2);

        public static int ResolveWidth(int requestedWidth, int viewportWidth)
        {
            // A zero or negative request means "use the default".
            if (requestedWidth <= 0)
                return DefaultWidth(viewportWidth);

            return Clamp(requestedWidth);
        }

        public static Size ResolvePixelSize(Size viewportSize, int requestedWidth)
        {
            // Zero or negative viewport sides are treated as 1 so the scale division below stays
            // valid.
            int viewportWidth = Math.Max(1, viewportSize.Width);
            int viewportHeight = Math.Max(1, viewportSize.Height);
            int width = ResolveWidth(requestedWidth, viewportWidth);
            // The height keeps the viewport's aspect ratio. For example a 1000×600 viewport with
            // width 2000 gives height 1200, and the result is never below 1.
            int height = Math.Max(1, (int)Math.Round(viewportHeight * (width / (double)viewportWidth)));

            return new Size(width, height);
        }

        public static float OverlayScale(Size viewportSize, Size exportSize)
        {
            // The ratio of export width to viewport width, with a floor of 0.25. For example
            // 2000/1000 gives 2, and 100/1000 gives 0.25 instead of 0.1.
            return Math.Max(0.25f, exportSize.Width / (float)Math.Max(1, viewportSize.Width));
        }
    }

    /// <summary>
    /// Viewport-relative multiplier for visible text (arrow labels and scale bars) in image exports.
    /// 1× renders text the same size as on screen; higher percentages scale it up, capped at 2×.
    /// </summary>
    internal static class ImageExportTextSize
    {
        public const int MinPercent = 50;
        public const int MaxPercent = 200;
        public const float MaxScale = 2f;

        /// <summary>
        /// NaN and infinities fall back to 1. Other values are clamped between 0.5 (from
        /// MinPercent) and MaxScale, so 3.0 gives 2 and 0.2 gives 0.5.
        /// </summary>
        public static float Normalize(double scale)
        {
            if (!double.IsFinite(scale))
                return 1f;

            return (float)Math.Clamp(scale, MinPercent / 100.0, MaxScale);
        }
    }
}
