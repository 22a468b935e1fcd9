/*
 * Builds the Site info tab: a background toggle, Skip all and Select all buttons, an EPW toggle
 * and one toggle for each entry of SiteInfoChartKinds.All. The chart list scrolls once there are
 * more kinds than SiteInfoMaxVisibleRows. Each chart toggle starts from state.SiteInfoCharts. The
 * bindings are returned so the dialog can read them back when it captures state, and the two
 * buttons set every toggle at once through SetAllSiteInfoSelections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Data;
using syrarix.UI.Core;
using Button = syrarix.UI.Core.Button;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using Settings = syrarix.UI.Settings;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		// Site info tab: background choice, bulk selection and one export toggle per data file.
		static Panel BuildSiteInfoOptionsSection(
			out BooleanBinding transparentBackgroundBinding,
			out BooleanBinding epwExportBinding,
			out List<(SiteInfoChartKind kind, BooleanBinding binding)> chartBindings,
			ExportAnalysisState state)
		{
			var transparentInitial = new BooleanBinding { Active = state.SiteInfoTransparentBackground };
			var epwInitial = new BooleanBinding { Active = state.SiteInfoExportEpwFile };
			var chartBindingsOut = new List<(SiteInfoChartKind kind, BooleanBinding binding)>();
			transparentBackgroundBinding = transparentInitial;
			epwExportBinding = epwInitial;
			chartBindings = chartBindingsOut;

			// With nothing stored, every kind is selected. The list is written back without
			// duplicates before the toggles are built.
			var stored = state.SiteInfoCharts
				?? SiteInfoChartKinds.All.ToList();
			state.SiteInfoCharts = stored.Distinct().ToList();

			var panel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
			};
			panel.AddChild(SectionHeader("Site info"));
			panel.AddChild(new UI.Controls.TextBlock("Choose which Insights files to export. Select the destination folder after clicking Export.")
			{
				Font = LabelFont.Standard,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				LineHeightMultiplier = 1.25f
			});

			float rowHeight = Settings.SliderHeight;
			// The gutter keeps the background and selection rows lined up with the chart rows when
			// the chart list shows a scrollbar.
			bool chartListNeedsScroll = SiteInfoChartKinds.All.Length > SiteInfoMaxVisibleRows;
			var optionsRow = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
				Padding = chartListNeedsScroll
					? new Padding(0, 0, SiteInfoScrollGutter, 0)
					: new Padding(0),
			};
			panel.AddChild(optionsRow);
			// Here the right segment reads "Transparent", so the binding feeds the transparent
			// flag directly, unlike the inverted toggle on the Image tab.
			AddImageOptionToggle(optionsRow, "Background", transparentInitial, "White", "Transparent",
				SiteInfoNameColumnWidth);

			var skipAllButton = new Button("Skip all")
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = rowHeight,
				CornerRadius = 4f,
				Font = LabelFont.Standard,
			};
			var selectAllButton = new Button("Select all")
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = rowHeight,
				CornerRadius = 4f,
				Font = LabelFont.Standard,
			};
			var selectButtons = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.End,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
				FixedHeight = rowHeight,
			};
			selectButtons.AddChild(skipAllButton);
			selectButtons.AddChild(selectAllButton);
			var selectionHeader = new Label("Selection")
			{
				FixedWidth = SiteInfoNameColumnWidth,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Alignment = TextAlignment.Start,
				Font = LabelFont.Standard,
				IsEditable = false,
			};
			var selectHeader = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.Start,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = rowHeight,
			};
			selectHeader.AddChild(selectionHeader);
			selectHeader.AddChild(selectButtons);
			optionsRow.AddChild(selectHeader);
			panel.AddChild(new Panel { FixedHeight = Settings.SpaceSingle });
			panel.AddChild(SectionHeader("Content"));
			float chartRowHeight = Settings.SliderHeight;
			float chartRowGap = Settings.ContentSpacing;
			var chartsScroll = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = chartRowGap,
				IsScrollable = SiteInfoChartKinds.All.Length > SiteInfoMaxVisibleRows,
				AutoHideScrollbar = false,
				Padding = SiteInfoChartKinds.All.Length > SiteInfoMaxVisibleRows
					? new Padding(0, 0, SiteInfoScrollGutter, 0)
					: new Padding(0),
			};
			// The height shows eight rows plus seven gaps; for example, 24 high rows with a gap of
			// 4 give 8*24 + 7*4 = 220. The EPW row sits in the same list but is not counted in the
			// threshold.
			if (SiteInfoChartKinds.All.Length > SiteInfoMaxVisibleRows)
				chartsScroll.FixedHeight = SiteInfoMaxVisibleRows * chartRowHeight + (SiteInfoMaxVisibleRows - 1) * chartRowGap;
			AddImageOptionToggle(chartsScroll, "EPW file", epwInitial, "Skip", "Export",
				SiteInfoNameColumnWidth);
			foreach (var kind in SiteInfoChartKinds.All)
			{
				// Membership is checked against the stored list, so a kind added to All after the
				// state was saved starts off.
				var chartInitial = new BooleanBinding { Active = stored.Contains(kind) };
				chartBindingsOut.Add((kind, chartInitial));
				AddImageOptionToggle(chartsScroll, SiteInfoChartKinds.GetDisplayName(kind),
					chartInitial, "Skip", "Export",
					SiteInfoNameColumnWidth,
					kind == SiteInfoChartKind.WindRoseCustom
						? "Export all configured custom month ranges in a two-column wind rose chart."
						: null);
			}
			// Both buttons set the EPW toggle along with every chart toggle.
			skipAllButton.Clicked.Subscribe(_ => SetAllSiteInfoSelections(epwInitial, chartBindingsOut, false));
			selectAllButton.Clicked.Subscribe(_ => SetAllSiteInfoSelections(epwInitial, chartBindingsOut, true));
			panel.AddChild(chartsScroll);
			return panel;
		}
	}
}
