using System;
using syrarix.UI.Core;
using SkiaSharp;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using Settings = syrarix.UI.Settings;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	/// <summary>
	/// Builds the export dialog: a mode toggle, a preview of the captured viewport and one
	/// options panel per export mode (report, site info, image, animation, bake, Miro).
	/// </summary>
	public static partial class ExportAnalysisDialog
	{
		static bool IncludeReportTab => true;
		static bool IncludeSiteInfoTab => true;
		// The stormwater chapter stays out of the report until it is switched on here.
		static bool IncludeStormwaterChapter => false;
		static float ReportColumnGap => Settings.SpaceDouble;
		const double ReportWidthFactor = 2.0;
		const double SiteInfoDialogWidth = 640;
		const float SiteInfoNameColumnWidth = 220f;
		const float SiteInfoScrollGutter = 12f;
		const int SiteInfoMaxVisibleRows = 8;
		const float PreviewBlockSpacing = 8f;
		const int NamedViewColumns = 3;
		const int NamedViewRows = 2;
		const float NamedViewMinTileWidth = 64f;
		const float SectionBodyInset = 8f;
		// Width reserved on the right of the date rows for the scrollbar.
		const float DateScrollGutterWidth = 12f;
		const float LogoTileHeight = 84f;
		const float LogoTileGap = 12f;
		const float LogoTileWidthFallback = 110f;
		const float LogoImageInset = 4f;
		const float LogoResetSize = 16f;
		const float LogoResetInset = 4f;
		const float PreviewMaxHeight = 320f;
		const float PreviewFallbackHeight = 180f;

		/// <summary>
		/// The height follows the bitmap's aspect at the given width. For example, 1920×1080 at a
		/// width of 300 gives 169. A size of zero or less falls back to 180.
		/// </summary>
		static float PreviewHeightForSize(int width, int height, float previewWidth)
			=> width <= 0 || height <= 0
				? PreviewFallbackHeight
				: Math.Max(1f, (float)Math.Round(previewWidth * (height / (double)width)));
		/// <summary>
		/// The height is capped at 320, so tall or portrait captures do not stretch the dialog.
		/// </summary>
		static float PreviewBoxHeight(SKBitmap shape, float width)
			=> shape != null
				? Math.Min(PreviewHeightForSize(shape.Width, shape.Height, width), PreviewMaxHeight)
				: PreviewFallbackHeight;
		/// <summary>
		/// The tile aspect is width over preview box height. Without a snapshot it is 16:9.
		/// </summary>
		static float NamedViewTileAspect(SKBitmap shape, float width)
			=> shape is { Height: > 0 }
				? width / PreviewBoxHeight(shape, width)
				: 16f / 9f;

		static Label SectionHeader(string text) => new Label(text)
		{
			Font = LabelFont.Bold,
			IsEditable = false,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Alignment = TextAlignment.Start
		};
		static Panel BuildPlaceholder(string message)
		{
			var row = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
			};
			row.AddChild(new Label(message)
			{
				Font = LabelFont.Standard,
				IsEditable = false,
				HorizontalAlignment = HorizontalAlignment.Center,
				Alignment = TextAlignment.Middle,
			});
			return row;
		}

		// How much taller (or shorter) an expander becomes once its current expanded state is laid out.
		static float ExpanderHeightDelta(Expander expander)
		{
			if (expander == null)
				return 0f;
			float headerHeight = expander.Header.DesiredSize.Height;
			float contentHeight = expander.Content.DesiredSize.Height;
			return expander.Padding.Top + expander.Padding.Bottom + headerHeight
				+ (expander.IsExpanded ? contentHeight : 0f) - expander.DesiredSize.Height;
		}
	}
}
