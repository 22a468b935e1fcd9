/*
 * Builds the Image tab's options and provides the row builders that the other tabs use: a labelled
 * slider and a labelled two-segment toggle, each with a fixed row height. The width binding made
 * here is passed to both the Image and Miro tabs, so both edit the same value.
 */
using syrarix.Data;
using syrarix.UI.Core;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using Settings = syrarix.UI.Settings;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		static Panel BuildImageOptionsSection(
			out BooleanBinding addLegendBinding,
			out BooleanBinding addStatsBinding,
			out BooleanBinding transparentBinding,
			bool canAddLegend,
			bool canAddStats,
			ExportAnalysisState state,
			NumericalBinding imageWidthBinding,
			NumericalBinding textSizeBinding)
		{
			// The legend and statistics start off when the analysis cannot show them, whatever the
			// state remembers.
			addLegendBinding = new BooleanBinding { Active = canAddLegend && state.AddLegend };
			addStatsBinding = new BooleanBinding { Active = canAddStats && state.AddStats };
			transparentBinding = new BooleanBinding { Active = state.AddTransparent };

			var panel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
			};
			AddImageOptionSlider(panel, "Resolution", imageWidthBinding, 88f,
				"Horizontal resolution of the exported image, up to 8K. Single-shadow sunlight is rendered at this size.");
			if (canAddLegend || canAddStats)
				AddTextSizeSlider(panel, textSizeBinding);
			if (canAddLegend)
				AddImageOptionToggle(panel, "Legend", addLegendBinding, "Hide", "Show", 88f);
			if (canAddStats)
				AddImageOptionToggle(panel, "Statistics", addStatsBinding, "Hide", "Show", 88f);
			// The background toggle reads "White" when on, so it drives the inverse of the transparent flag.
			var transparentExportBinding = transparentBinding;
			// Only changes to this toggle update the transparent flag, which is what the export
			// and the preview read.
			var whiteBackgroundBinding = new BooleanBinding { Active = !transparentExportBinding.Active };
			whiteBackgroundBinding.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName == nameof(BooleanBinding.Active))
					transparentExportBinding.Active = !whiteBackgroundBinding.Active;
			};
			AddImageOptionToggle(panel, "Background", whiteBackgroundBinding, "Transparent", "White", 88f);

			return panel;
		}

		static NumericalBinding CreateImageWidthBinding(ExportAnalysisState state)
		{
			// A viewport width that is unknown or 0 or less is treated as 1920 when resolving the
			// starting width. The slider range is 640 to 7680.
			int viewportWidth = state.ViewportWidth > 0 ? state.ViewportWidth : 1920;
			return new NumericalBinding
			{
				MinValue = 640,
				MaxValue = 7680,
				CurrentValue = ImageExportResolution.ResolveWidth(state.ImageWidth, viewportWidth)
			};
		}

		static void AddTextSizeSlider(Panel panel, NumericalBinding binding)
		{
			AddImageOptionSlider(panel, "Text size", binding, 88f,
				"Size of the legend and statistics relative to the image. 100% uses the default size.",
				new UnitBinding { Unit = Unit.Percent });
		}

		/// <summary>
		/// The slider moves in whole steps. Without a tooltip argument it shows the resolution
		/// text, so the text-size row passes its own.
		/// </summary>
		static void AddImageOptionSlider(Panel panel, string labelText, NumericalBinding binding, float labelWidth = 88f,
			string tooltip = "Horizontal resolution of the exported image, up to 8K. Single-shadow sunlight is rendered at this size.",
			UnitBinding unit = null)
		{
			float rowHeight = Settings.SliderHeight;
			var label = new Label(labelText)
			{
				FixedWidth = labelWidth,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Alignment = TextAlignment.Start,
				Font = LabelFont.Standard,
				IsEditable = false,
			};
			var slider = new Slider(binding)
			{
				DisplayUnit = unit ?? new UnitBinding { Unit = Unit.None },
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Center,
				FixedHeight = rowHeight,
				AutoAdjustIncrement = false,
				Increment = 1,
				DecimalPlaces = -1,
				TooltipText = tooltip,
				TooltipAnchor = Anchor.Above,
			};
			var row = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.Start,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = rowHeight,
			};
			row.AddChild(label);
			row.AddChild(slider);
			panel.AddChild(row);
		}

		/// <summary>
		/// leftText and rightText label the two segments. A tooltip, when given, goes on both the
		/// label and the toggle.
		/// </summary>
		static void AddImageOptionToggle(Panel panel, string labelText, BooleanBinding binding, string leftText, string rightText,
			float labelWidth = 88f, string tooltip = null)
		{
			float rowHeight = Settings.SliderHeight;
			var label = new Label(labelText)
			{
				FixedWidth = labelWidth,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Alignment = TextAlignment.Start,
				Font = LabelFont.Standard,
				IsEditable = false,
			};
			if (!string.IsNullOrEmpty(tooltip))
			{
				label.TooltipText = tooltip;
				label.TooltipAnchor = Anchor.Right;
			}
			var toggle = new SegmentedToggle
			{
				Binding = binding,
				FixedHeight = rowHeight,
				VerticalAlignment = VerticalAlignment.Center,
				LeftContent = new Label(leftText) { Font = LabelFont.Standard, IsEditable = false },
				RightContent = new Label(rightText) { Font = LabelFont.Standard, IsEditable = false },
			};
			if (!string.IsNullOrEmpty(tooltip))
			{
				toggle.TooltipText = tooltip;
				toggle.TooltipAnchor = Anchor.Above;
			}
			var toggleHost = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.End,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = rowHeight,
			};
			toggleHost.AddChild(toggle);
			var row = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.Start,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = rowHeight,
			};
			row.AddChild(label);
			row.AddChild(toggleHost);
			panel.AddChild(row);
		}
	}
}
