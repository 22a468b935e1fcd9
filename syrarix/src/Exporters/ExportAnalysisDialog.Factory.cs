/*
 * Assembles the export dialog: a segmented mode toggle, a preview block that shows only for modes
 * that use the image snapshot, a SwapPanel with one options panel per mode, and Cancel and Export
 * buttons. Build calls each section builder and keeps the bindings they return in locals. Its
 * local functions share those locals: CaptureDialogState copies every control back into state,
 * RefreshPreview redraws the image preview when a relevant binding changes, and DialogWidth and
 * MeasurePanelHeight let the host size the window per mode. Handlers attached during Build are
 * removed by Cleanup, which runs before export, cancel or handing off to a view picker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using syrarix.Data;
using syrarix.UI;
using syrarix.UI.Core;
using SkiaSharp;
using Button = syrarix.UI.Core.Button;
using Control = syrarix.UI.Core.Control;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using Settings = syrarix.UI.Settings;
using StackPanel = syrarix.UI.Core.StackPanel;

namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		// ——— Composition root ———
		// Builds the dialog panel and returns it together with two measuring functions (the
		// panel height and the dialog width for a given mode) and the callbacks through which
		// the host pushes fresh viewport snapshots into the previews.
		public static (Panel dialog, Func<int, double> panelHeight, Func<int, double> dialogWidth,
					   Action<SKBitmap, int, int> syncPerspectiveFrame,
					   Action<SKBitmap, int, int> syncTopFrame,
					   Action<SKBitmap, float> syncImageSnapshot)
			Build(Action<ExportAnalysisOptions> onExport, Action onClose, ExportAnalysisState state,
				  SKBitmap initialImageSnapshot = null, float imagePreviewOverlayScale = 1.0f,
				  Action onPickView = null, Action<int, Action> onModeChanged = null,
				  float outerWidth = 340f,
				  SKBitmap initialTopSnapshot = null,
				  Action onPickTopView = null,
				  Action onPickPerspectiveView = null,
				  SKBitmap initialPerspectiveSnapshot = null,
				  IReadOnlyList<(string name, SKBitmap thumbnail)> perspectiveNamedViews = null,
				  Action<int> onPickNamedView = null,
				  int selectedNamedView = -1,
				  IReadOnlyList<(string name, SKBitmap thumbnail)> imageNamedViews = null,
				  Action<int> onPickImageNamedView = null,
				  int selectedImageNamedView = -1)
		{
			// The order of modeTypes fixes each mode's index. Report and Site info are optional,
			// so indices shift, which is why each mode's index is later found by name with
			// IndexOf.
			static Label TabLabel(string text) => new Label(text) { Font = LabelFont.Bold, IsEditable = false };

			var panel = new StackPanel
			{
				BackgroundColor = StyleManager.GetColor(ColorKey.BackgroundWithAlpha),
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Padding = new Padding(20f),
				Spacing = 0,
				IsScrollable = false
			};
			var modeTypes = new List<string>();
			if (IncludeReportTab)
				modeTypes.Add("Report");
			if (IncludeSiteInfoTab)
				modeTypes.Add("Site info");
			modeTypes.Add("Image");
			modeTypes.Add("Animation");
			modeTypes.Add("Bake");
			modeTypes.Add("Miro");
			int modeCount = modeTypes.Count;
			int lastMode = modeCount - 1;
			// typeBindingNumeric is what the toggle changes. visibleModeBindingNumeric drives the
			// options swap panel and is copied from it in ModePropertyChanged. A stored tab
			// outside the range, e.g. 7 with six modes, is clamped to the last mode.
			var typeBindingNumeric = new NumericalBinding
			{
				CurrentValue = Math.Clamp(state.SelectedTab, 0, lastMode),
				MinValue = 0,
				MaxValue = lastMode
			};
			var visibleModeBindingNumeric = new NumericalBinding
			{
				CurrentValue = typeBindingNumeric.CurrentValue,
				MinValue = 0,
				MaxValue = lastMode
			};

			// These locals hold what each section builder returns. CaptureDialogState keeps the
			// existing state value for any that stays null, e.g. the report ones when there is no
			// report tab.
			Label companyNameInput = null;
			Label projectNameInput = null;
			BooleanBinding imageLegendBindingRef = null;
			BooleanBinding imageStatsBindingRef = null;
			BooleanBinding imageTransparentBindingRef = null;
			NumericalBinding imageWidthBindingRef = null;
			NumericalBinding textSizeBindingRef = null;
			BooleanBinding bakeLegendBindingRef = null;
			BooleanBinding bakeStatsBindingRef = null;
			BooleanBinding animationLegendBindingRef = null;
			Func<SimulationRecordingEntry> animationSelectedRecordingRef = null;
			List<(AnalysisBakeTargetKind target, BooleanBinding binding)> bakeTargetBindingRefs = null;
			BooleanBinding siteInfoTransparentBindingRef = null;
			BooleanBinding siteInfoEpwExportBindingRef = null;
			List<(SiteInfoChartKind kind, BooleanBinding binding)> siteInfoChartBindingRefs = null;
			Func<string> miroBoardUrlRef = null;
			Func<bool> miroConnectedRef = null;
			BooleanBinding miroLegendBindingRef = null;
			BooleanBinding miroStatsBindingRef = null;
			BooleanBinding miroTransparentBindingRef = null;
			List<(int month, int day)> reportCustomDatesRef = null;
			Expander reportAdvancedRef = null;
			Expander reportNamedViewsRef = null;
			AssetGridPanel reportNamedViewsGridRef = null;
			Expander imageNamedViewsRef = null;
			AssetGridPanel imageNamedViewsGridRef = null;
			(BooleanBinding introduction, BooleanBinding executiveSummary, BooleanBinding futureClimateProjections,
			 BooleanBinding sunlight, BooleanBinding wind, BooleanBinding microclimate,
			 BooleanBinding methodology, BooleanBinding glossary, BooleanBinding stormwater)?
				reportChaptersRef = null;

			var toggle = new SegmentedToggle(typeBindingNumeric, modeTypes.Select(TabLabel).ToArray())
			{
				FixedHeight = Settings.SliderHeight
			};
			// Cleanup is only assigned to this variable further down. The pick actions read it
			// when clicked, by which time it is set.
			Action cleanupRef = null;
			// Each pick action saves the dialog's choices into state and detaches the handlers
			// before the host's callback runs.
			var pickViewAction = onPickView == null ? null : new Action(() =>
			{
				CaptureDialogState();
				cleanupRef?.Invoke();
				onPickView();
			});
			var pickTopViewAction = onPickTopView == null ? null : new Action(() =>
			{
				CaptureDialogState();
				cleanupRef?.Invoke();
				onPickTopView();
			});
			// Without a dedicated perspective picker, the report's perspective preview uses the
			// general pick action, which may itself be null.
			var pickPerspectiveViewAction = onPickPerspectiveView == null ? pickViewAction : new Action(() =>
			{
				CaptureDialogState();
				cleanupRef?.Invoke();
				onPickPerspectiveView();
			});
			// The report's perspective preview uses the image snapshot when no perspective
			// snapshot is given.
			var reportPerspectivePreviewInitial = initialPerspectiveSnapshot ?? initialImageSnapshot;
			FramedPreviewPanel reportTopPreview = null;
			FramedPreviewPanel reportPerspectivePreview = null;

			// The preview spans the outer width minus the 20 padding on each side, with a minimum
			// of 1. For example, 340 gives 300.
			float previewWidth = Math.Max(1f, outerWidth - panel.Padding.Left - panel.Padding.Right);
			AnalysisDescriptorFactory.TryForCurrent(out var analysisDescriptor);
			// Without a descriptor for the current analysis, neither a legend nor statistics can
			// be offered, and the related toggles are left out.
			bool canAddLegend = analysisDescriptor != null && analysisDescriptor.Variant != LegendVariant.None;
			bool canAddStats = analysisDescriptor?.Stats != null && analysisDescriptor.Stats.Count > 0;

			// previewPanel is the box that RefreshPreview draws into. fitFrameToBitmap lets it
			// resize to each bitmap's aspect ratio.
			var previewColumn = BuildPreviewPickColumn(initialImageSnapshot, pickViewAction, previewWidth,
				PreviewBoxHeight(initialImageSnapshot, previewWidth), PreviewBackground.AsCaptured,
				out var previewPanel, "Preview", fitFrameToBitmap: true);
			var previewTopSpacer = new Panel { FixedHeight = 12f };
			var previewBottomSpacer = new Panel { FixedHeight = 12f };
			var beforeOptionsSpacer = new Panel { FixedHeight = 12f };
			var previewSpacing = new Panel { FixedHeight = Settings.SpaceDouble };
			var previewBlock = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = 0,
			};
			previewBlock.AddChild(previewTopSpacer);
			previewBlock.AddChild(previewColumn);
			if (imageNamedViews != null)
			{
				float imageGridWidth = previewWidth;
				previewBlock.AddChild(new Panel { FixedHeight = 8f });
				previewBlock.AddChild(BuildNamedViewsExpander(imageNamedViews, NamedViewTileAspect(initialImageSnapshot, imageGridWidth),
					imageGridWidth, selectedImageNamedView, onPickImageNamedView, state.ImageNamedViewsExpanded,
					state.ImageNamedViewsTileWidth,
					"No named views in this document.", out imageNamedViewsRef,
					out imageNamedViewsGridRef));
				// Opening or closing the named views changes the dialog height, so the host is
				// asked through onModeChanged to measure the current mode again.
				if (onModeChanged != null)
					imageNamedViewsRef.Header.Clicked.Subscribe(_ => onModeChanged(selectedType(), null));
			}
			previewBlock.AddChild(previewBottomSpacer);

			// The size of the current image snapshot, used when it is shown without overlays.
			// SyncImageSnapshot keeps these in step with a replaced snapshot.
			int snapshotW = initialImageSnapshot?.Width ?? 0;
			int snapshotH = initialImageSnapshot?.Height ?? 0;

			StackPanel reportPanel = null;
			StackPanel reportLeft = null;
			StackPanel reportRight = null;
			Expander advancedExpander = null;
			Expander chaptersExpander = null;
			List<(int month, int day)> customDates;
			(BooleanBinding introduction, BooleanBinding executiveSummary, BooleanBinding futureClimateProjections,
			 BooleanBinding sunlight, BooleanBinding wind, BooleanBinding microclimate,
			 BooleanBinding methodology, BooleanBinding glossary, BooleanBinding stormwater) chapterBindings;
			if (IncludeReportTab)
			{
				// The report body spans twice the width of the other tabs and is split into two columns.
				float reportPanelOuterWidth = (float)(outerWidth * ReportWidthFactor) - panel.Padding.Left - panel.Padding.Right;
				// Each column gets half of the width left after the gap. For example, outerWidth
				// 340 with factor 2 and padding 20+20 gives 640; with a gap of 16, each column is
				// (640-16)/2 = 312.
				float reportColumnWidth = (reportPanelOuterWidth - ReportColumnGap) * 0.5f;
				var reportRow = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Spacing = ReportColumnGap
				};
				reportLeft = new StackPanel
				{
					Orientation = Orientation.Vertical,
					HorizontalAlignment = HorizontalAlignment.Left,
					FixedWidth = reportColumnWidth,
					Spacing = 12f
				};
				reportRight = new StackPanel
				{
					Orientation = Orientation.Vertical,
					HorizontalAlignment = HorizontalAlignment.Left,
					FixedWidth = reportColumnWidth,
					Spacing = 8f
				};
				reportPanel = new StackPanel
				{
					Orientation = Orientation.Vertical,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Spacing = 12f
				};
				reportRow.AddChild(reportLeft);
				reportRow.AddChild(reportRight);
				reportPanel.AddChild(reportRow);
				// The logo tile width is the report width divided by the number of modes, e.g.
				// 640/6 ≈ 106.7 with both optional tabs. The name column is 12 wider.
				float logoTileWidth = reportPanelOuterWidth / Math.Max(1, modeCount);
				float nameColumnWidth = logoTileWidth + 12f;
				reportLeft.AddChild(BuildCompanyLogoColumn(state, out companyNameInput, out projectNameInput,
					logoTileWidth, reportColumnWidth));
				// Called whenever the date list is rebuilt, so the host can measure the taller or
				// shorter report again.
				var reportListResized = onModeChanged == null ? null : new Action(() => onModeChanged(selectedType(), null));
				reportLeft.AddChild(BuildReportDatesSection(out customDates, out advancedExpander,
					out chaptersExpander, out chapterBindings,
					reportListResized,
					state,
					nameColumnWidth,
					reportColumnWidth));
				reportCustomDatesRef = customDates;
				reportAdvancedRef = advancedExpander;
				reportChaptersRef = chapterBindings;
				reportRight.AddChild(BuildPreviewPickColumn(initialTopSnapshot, pickTopViewAction, reportColumnWidth,
					PreviewBoxHeight(initialTopSnapshot ?? reportPerspectivePreviewInitial, reportColumnWidth),
					PreviewBackground.White, out reportTopPreview, "Top view preview"));
				// The top-view preview shades everything outside its centred square.
				reportTopPreview.SquareCropGuide = true;
				reportRight.AddChild(BuildPreviewPickColumn(reportPerspectivePreviewInitial, pickPerspectiveViewAction, reportColumnWidth,
					PreviewBoxHeight(reportPerspectivePreviewInitial, reportColumnWidth),
					PreviewBackground.White, out reportPerspectivePreview, "Perspective preview"));
				if (perspectiveNamedViews != null)
				{
					reportRight.AddChild(BuildNamedViewsExpander(perspectiveNamedViews, NamedViewTileAspect(reportPerspectivePreviewInitial, reportColumnWidth),
						reportColumnWidth, selectedNamedView, onPickNamedView, state.NamedViewsExpanded, state.NamedViewsTileWidth,
						"No perspective named views in this document.", out reportNamedViewsRef, out reportNamedViewsGridRef));
				}
				// Each expander header click changes the report height, so each one triggers a new
				// measurement by the host.
				if (onModeChanged != null)
				{
					advancedExpander.Header.Clicked.Subscribe(_ => onModeChanged(selectedType(), null));
					chaptersExpander.Header.Clicked.Subscribe(_ => onModeChanged(selectedType(), null));
					var expander = reportNamedViewsRef;
					expander?.Header.Clicked.Subscribe(_ => onModeChanged(selectedType(), null));
				}
			}
			else
			{
				// Without a report tab the export still needs values: no custom dates and every
				// chapter included.
				customDates = new List<(int month, int day)>();
				chapterBindings = (new BooleanBinding { Active = true }, new BooleanBinding { Active = true },
						new BooleanBinding { Active = true }, new BooleanBinding { Active = true },
						new BooleanBinding { Active = true }, new BooleanBinding { Active = true },
						new BooleanBinding { Active = true }, new BooleanBinding { Active = true }, new BooleanBinding { Active = true });
			}

			// The width and text-size bindings are shared by the Image and Miro tabs, so a change
			// on one tab shows on the other.
			var imageWidthBinding = CreateImageWidthBinding(state);
			imageWidthBindingRef = imageWidthBinding;
			// The text size ranges from 50 to 200 percent. The stored percentage is normalized as
			// a scale factor and turned back into percent, e.g. 100 becomes 1.0 and then 100.
			var textSizeBinding = new NumericalBinding
			{
				MinValue = 50,
				MaxValue = 200,
				MinAllowedValue = 50,
				MaxAllowedValue = 200,
				CurrentValue = ImageExportTextSize.Normalize(state.TextSizePercent / 100.0) * 100f
			};
			textSizeBindingRef = textSizeBinding;
			var imageOptionsSection = BuildImageOptionsSection(out var addLegendBinding, out var addStatsBinding, out var transparentBinding,
				canAddLegend: canAddLegend,
				canAddStats: canAddStats,
				state: state,
				imageWidthBinding: imageWidthBinding,
				textSizeBinding: textSizeBinding);
			imageLegendBindingRef = addLegendBinding;
			imageStatsBindingRef = addStatsBinding;
			imageTransparentBindingRef = transparentBinding;
			var siteInfoOptionsSection = BuildSiteInfoOptionsSection(
				out var siteInfoTransparentBinding,
				out var siteInfoEpwExportBinding,
				out var siteInfoCharts,
				state);
			siteInfoTransparentBindingRef = siteInfoTransparentBinding;
			siteInfoEpwExportBindingRef = siteInfoEpwExportBinding;
			siteInfoChartBindingRefs = siteInfoCharts;

			var animationOptionsSection = BuildAnimationOptionsSection(
				out var animationLegendBinding,
				out var getSelectedAnimationRecording,
				canAddLegend: canAddLegend,
				state: state);
			animationLegendBindingRef = animationLegendBinding;
			animationSelectedRecordingRef = getSelectedAnimationRecording;
			var bakeOptionsSection = BuildBakeOptionsSection(
				out var bakeTargetBindings,
				out var bakeLegendBinding,
				out var bakeStatsBinding,
				state: state);
			bakeTargetBindingRefs = bakeTargetBindings;
			bakeLegendBindingRef = bakeLegendBinding;
			bakeStatsBindingRef = bakeStatsBinding;
			// Read once while building. It decides the Miro tab's content, whether the preview
			// shows for Miro, and the first check on accept.
			bool miroBlocked = SyrarixData.AuthService.IsCapabilityBlockedByOrganization(OrganizationCapability.MiroExport);
			var miroOptionsSection = BuildMiroOptionsSection(
				out var getBoardUrl,
				out var isConnected,
				out var miroLegendBinding,
				out var miroStatsBinding,
				out var miroTransparentBinding,
				canAddLegend: canAddLegend,
				canAddStats: canAddStats,
				state: state,
				imageWidthBinding: imageWidthBinding,
				textSizeBinding: textSizeBinding,
				blockedByOrganization: miroBlocked);
			miroBoardUrlRef = getBoardUrl;
			miroConnectedRef = isConnected;
			miroLegendBindingRef = miroLegendBinding;
			miroStatsBindingRef = miroStatsBinding;
			miroTransparentBindingRef = miroTransparentBinding;

			// IndexOf returns -1 for a missing tab, so comparisons against an omitted mode never
			// match a real index.
			int reportModeIndex = modeTypes.IndexOf("Report");
			int siteInfoModeIndex = modeTypes.IndexOf("Site info");
			int imageModeIndex = modeTypes.IndexOf("Image");
			int animationModeIndex = modeTypes.IndexOf("Animation");
			int bakeModeIndex = modeTypes.IndexOf("Bake");
			int miroModeIndex = modeTypes.IndexOf("Miro");
			// When true, previewSwap shows the preview block; when false, it shows only a spacer.
			// visibleMode is a local function declared below and reads the binding created above.
			var previewVisibleBinding = new BooleanBinding
			{
				Active = SnapshotModeSupportsPreview(visibleMode())
			};
			var previewSwap = new SwapPanel(previewVisibleBinding, 0f)
			{
				PanelWidthProvider = _ => outerWidth - panel.Padding.Left - panel.Padding.Right,
				FreezeTransitionSnapshots = true
			};
			previewSwap.AddDefaultControl(beforeOptionsSpacer);
			previewSwap.AddOptionControl(previewBlock);

			// previewTornDown stops redrawing after Cleanup. previewInitialized keeps the first
			// bitmap from animating and from sending a resize notice. renderedPreviewOptions holds
			// the options last drawn.
			bool previewTornDown = false;
			bool previewInitialized = false;
			(bool legend, bool stats, bool transparent, float legendScale)? renderedPreviewOptions = null;
			// Tells the host to measure again when the preview's bitmap size changes, but not for
			// bitmaps set before the first render.
			previewPanel.BitmapSizeChanged += (_, _) =>
			{
				if (previewInitialized)
					onModeChanged?.Invoke(visibleMode(), null);
			};
			Button acceptBtnRef = null;
			SwapPanel swapPanel = null;
			Control[] swapChildren = Array.Empty<Control>();

			// Only the bindings that change what the image preview shows are watched; the bake and
			// site-info bindings do not affect it.
			addLegendBinding.PropertyChanged += PreviewSettingPropertyChanged;
			addStatsBinding.PropertyChanged += PreviewSettingPropertyChanged;
			transparentBinding.PropertyChanged += PreviewSettingPropertyChanged;
			animationLegendBinding.PropertyChanged += PreviewSettingPropertyChanged;
			miroLegendBinding.PropertyChanged += PreviewSettingPropertyChanged;
			miroStatsBinding.PropertyChanged += PreviewSettingPropertyChanged;
			miroTransparentBinding.PropertyChanged += PreviewSettingPropertyChanged;
			textSizeBinding.PropertyChanged += TextSizePropertyChanged;
			typeBindingNumeric.PropertyChanged += ModePropertyChanged;
			// Sets the preview visibility for the starting mode before the first render, because
			// RefreshPreview returns early for modes without a preview.
			UpdatePreviewVisibility();
			RefreshPreview(animate: true);

			// Options panel lives in a SwapPanel with one slot per mode.
			var swapPanels = new List<Control>();
			// The slots must follow modeTypes exactly, because the swap panel shows slot i for
			// mode i. Both lists add Report and Site info under the same flags.
			if (IncludeReportTab && reportPanel != null)
				swapPanels.Add(reportPanel);
			if (IncludeSiteInfoTab)
				swapPanels.Add(siteInfoOptionsSection);
			swapPanels.Add(imageOptionsSection);
			swapPanels.Add(animationOptionsSection);
			swapPanels.Add(bakeOptionsSection);
			swapPanels.Add(miroOptionsSection);
			swapChildren = swapPanels.ToArray();
			// Each slot's width comes from DialogWidth, so the Report slot is laid out twice as
			// wide.
			swapPanel = new SwapPanel(visibleModeBindingNumeric, 8f, swapChildren.Length)
			{
				PanelWidthProvider = mode => (float)DialogWidth(mode) - panel.Padding.Left - panel.Padding.Right,
				FreezeTransitionSnapshots = true
			};
			for (int i = 0; i < swapChildren.Length; i++)
				swapPanel.AddPanelContent(i, swapChildren[i]);
			swapPanel.VerticalAlignment = VerticalAlignment.Stretch;

			// ——— Action buttons ———
			var acceptBtn = new Button("Export")
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = Settings.SliderHeight,
				CornerRadius = 4f,
				Font = LabelFont.Bold,
				OffColor = StyleManager.GetColor(ColorKey.Main),
				OffHoverColor = StyleManager.GetColor(ColorKey.MainHover),
			};
			acceptBtnRef = acceptBtn;
			// Sets the button label for the starting mode.
			UpdateAcceptHint();
			var closeBtn = new Button("Cancel")
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = Settings.SliderHeight,
				CornerRadius = 4f,
				Font = LabelFont.Standard,
			};
			cleanupRef = Cleanup;
			// Shared by all hints, so a new hint can stop the timer of the previous one.
			System.Windows.Threading.DispatcherTimer acceptHintTimer = null;

			acceptBtn.Clicked.Subscribe(_ =>
			{
				// Captures first, so state.BakeTargets, MiroBoardUrl, CompanyName and ProjectName
				// are current before the options are built from them.
				CaptureDialogState();
				string acceptMode = modeTypes[Math.Clamp(selectedType(), 0, modeTypes.Count - 1)];
				bool animationMode = string.Equals(acceptMode, "Animation", StringComparison.Ordinal);
				bool miroMode = string.Equals(acceptMode, "Miro", StringComparison.Ordinal);
				bool bakeMode = string.Equals(acceptMode, "Bake", StringComparison.Ordinal);
				// Miro checks run in order: blocked, not connected, then no board Id in the URL.
				// Each shows a two-second hint and leaves the dialog open.
				if (miroMode)
				{
					if (miroBlocked)
					{
						ShowTransientAcceptHint("Blocked by your organization");
						return;
					}
					if (!(miroConnectedRef?.Invoke() ?? false))
					{
						ShowTransientAcceptHint("Connect your Miro account first");
						return;
					}
					if (!MiroExporter.TryExtractBoardId(state.MiroBoardUrl, out string _))
					{
						ShowTransientAcceptHint("Pick a board first");
						return;
					}
				}
				// The key events are passed as start and span pairs; their names are only used for
				// the report's date rows.
				var keyEvents = KeyEventSchedule().Select(e => (e.start, e.span)).ToList();
				// Each flag is read from the binding of the accepted mode, e.g. Bake uses
				// bakeLegendBinding. Animation never has statistics or transparency.
				bool addLegend = animationMode ? animationLegendBinding.Active : bakeMode ? bakeLegendBinding.Active : miroMode ? miroLegendBinding.Active : addLegendBinding.Active;
				bool addStats = !animationMode && (bakeMode ? bakeStatsBinding.Active : miroMode ? miroStatsBinding.Active : addStatsBinding.Active);
				bool addTransparent = !animationMode && (miroMode ? miroTransparentBinding.Active : transparentBinding.Active);
				// The arguments are positional, so their order must match the
				// ExportAnalysisOptions constructor. Null site-info charts mean all kinds.
				var opts = new ExportAnalysisOptions(
					acceptMode,
					state.CompanyName,
					state.LogoPath,
					keyEvents,
					customDates,
					addLegend,
					addStats,
					addTransparent,
					new List<AnalysisBakeTargetKind>(state.BakeTargets),
					animationMode ? getSelectedAnimationRecording() : null,
					state.IsFreeTier,
					siteInfoTransparentBinding.Active,
					siteInfoEpwExportBinding.Active,
					new List<SiteInfoChartKind>(state.SiteInfoCharts ?? SiteInfoChartKinds.All.ToList()),
					chapterBindings.sunlight.Active,
					chapterBindings.wind.Active,
					chapterBindings.microclimate.Active,
					chapterBindings.introduction.Active,
					chapterBindings.executiveSummary.Active,
					chapterBindings.futureClimateProjections.Active,
					chapterBindings.methodology.Active,
					chapterBindings.glossary.Active,
					chapterBindings.stormwater.Active,
					state.MiroBoardUrl,
					null,
					(int)Math.Round(imageWidthBinding.CurrentValue),
					ImageExportTextSize.Normalize(textSizeBinding.CurrentValue / 100.0),
					state.ProjectName,
					InsightsUI.WeatherChartIsLinear,
					InsightsUI.CustomWindRoseRanges);
				// The handlers are detached before onExport runs, so a binding change made by the
				// host during export does not redraw a dialog that is going away.
				Cleanup();
				onExport(opts);
			});
			closeBtn.Clicked.Subscribe(_ =>
			{
				CaptureDialogState();
				Cleanup();
				onClose();
			});

			// ——— Buttons (Cancel + Export) ———
			var buttonGroup = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
			};
			buttonGroup.AddChild(closeBtn);
			buttonGroup.AddChild(acceptBtn);

			// ——— Assemble ———
			panel.AddChild(toggle);
			panel.AddChild(previewSwap);
			panel.AddChild(swapPanel);
			panel.AddChild(previewSpacing);
			panel.AddChild(buttonGroup);

			return (
				dialog:               panel,
				panelHeight:          new Func<int, double>(MeasurePanelHeight),
				dialogWidth:          new Func<int, double>(DialogWidth),
				syncPerspectiveFrame: new Action<SKBitmap, int, int>(SyncPerspectiveFrame),
				syncTopFrame:         new Action<SKBitmap, int, int>(SyncTopFrame),
				syncImageSnapshot:    new Action<SKBitmap, float>(SyncImageSnapshot)
			);

			// Both functions truncate the binding value to an int mode index.
			int selectedType() => (int)typeBindingNumeric.CurrentValue;
			int visibleMode() => (int)visibleModeBindingNumeric.CurrentValue;

			// Copies each control into state and keeps the old value for any control that was
			// never built. Names are trimmed, and the bake targets are rebuilt in binding order
			// without duplicates. The stormwater chapter flag is only written while that chapter
			// is enabled, so its stored value survives otherwise.
			void CaptureDialogState()
			{
				state.SelectedTab = selectedType();
				if (companyNameInput != null)
					state.CompanyName = companyNameInput.Text?.Trim() ?? "";
				if (projectNameInput != null)
					state.ProjectName = projectNameInput.Text?.Trim() ?? "";
				state.AddLegend = imageLegendBindingRef?.Active ?? state.AddLegend;
				state.AddStats = imageStatsBindingRef?.Active ?? state.AddStats;
				state.AddTransparent = imageTransparentBindingRef?.Active ?? state.AddTransparent;
				if (imageWidthBindingRef != null)
					state.ImageWidth = (int)Math.Round(imageWidthBindingRef.CurrentValue);
				state.TextSizePercent = textSizeBindingRef?.CurrentValue ?? state.TextSizePercent;
				state.BakeAddLegend = bakeLegendBindingRef?.Active ?? state.BakeAddLegend;
				state.BakeAddStats = bakeStatsBindingRef?.Active ?? state.BakeAddStats;
				state.AnimationAddLegend = animationLegendBindingRef?.Active ?? state.AnimationAddLegend;
				state.SiteInfoTransparentBackground = siteInfoTransparentBindingRef?.Active ?? state.SiteInfoTransparentBackground;
				state.SiteInfoExportEpwFile = siteInfoEpwExportBindingRef?.Active ?? state.SiteInfoExportEpwFile;
				if (siteInfoChartBindingRefs != null)
				{
					state.SiteInfoCharts = siteInfoChartBindingRefs
						.Where(entry => entry.binding.Active)
						.Select(entry => entry.kind)
						.Distinct()
						.ToList();
				}
				if (miroBoardUrlRef != null)
					state.MiroBoardUrl = miroBoardUrlRef()?.Trim() ?? "";
				state.MiroAddLegend = miroLegendBindingRef?.Active ?? state.MiroAddLegend;
				state.MiroAddStats = miroStatsBindingRef?.Active ?? state.MiroAddStats;
				state.MiroAddTransparent = miroTransparentBindingRef?.Active ?? state.MiroAddTransparent;
				// The Id is only overwritten when a recording is selected, so opening the dialog
				// on a tab without recordings keeps the remembered one.
				var animationSelectedRecording = animationSelectedRecordingRef?.Invoke();
				if (animationSelectedRecording != null)
					state.AnimationRecordingId = animationSelectedRecording.Id;
				if (bakeTargetBindingRefs != null)
				{
					state.BakeTargets = new List<AnalysisBakeTargetKind>();
					foreach ((AnalysisBakeTargetKind target, BooleanBinding binding) entry in bakeTargetBindingRefs)
					{
						var target = entry.target;
						if (entry.binding.Active && !ContainsTarget(state.BakeTargets, target))
							state.BakeTargets.Add(target);
					}
					state.BakeTargetsInitialized = true;
				}
				if (reportCustomDatesRef != null)
					state.CustomDates = new List<(int month, int day)>(reportCustomDatesRef);
				if (reportAdvancedRef != null)
					state.AdvancedExpanded = reportAdvancedRef.IsExpanded;
				if (reportNamedViewsRef != null)
					state.NamedViewsExpanded = reportNamedViewsRef.IsExpanded;
				if (reportNamedViewsGridRef != null)
					state.NamedViewsTileWidth = reportNamedViewsGridRef.TileSize;
				if (imageNamedViewsRef != null)
					state.ImageNamedViewsExpanded = imageNamedViewsRef.IsExpanded;
				if (imageNamedViewsGridRef != null)
					state.ImageNamedViewsTileWidth = imageNamedViewsGridRef.TileSize;
				if (reportChaptersRef.HasValue)
				{
					var chapters = reportChaptersRef.Value;
					state.IncludeIntegratedDesignApproach = chapters.introduction.Active;
					state.IncludeExecutiveSummary = chapters.executiveSummary.Active;
					state.IncludeFutureClimateProjections = chapters.futureClimateProjections.Active;
					state.IncludeSunlight = chapters.sunlight.Active;
					state.IncludeWind = chapters.wind.Active;
					state.IncludeMicroclimate = chapters.microclimate.Active;
					state.IncludeMethodology = chapters.methodology.Active;
					state.IncludeGlossary = chapters.glossary.Active;
					if (IncludeStormwaterChapter)
						state.IncludeStormwater = chapters.stormwater.Active;
				}
			}

			// Only Image, Animation and Miro show a preview, and Miro only when it is not blocked;
			// Bake, Site info and Report hide it.
			bool SnapshotModeSupportsPreview(int mode)
				=> mode != bakeModeIndex && mode != siteInfoModeIndex && mode != reportModeIndex
				   && !(miroBlocked && mode == miroModeIndex);

			void UpdatePreviewVisibility() => previewVisibleBinding.Active = SnapshotModeSupportsPreview(visibleMode());

			// The image preview shows the captured snapshot, composited with legend and statistics
			// when the active mode asks for them. The rendered option tuple is remembered so an
			// unrelated change does not re-run the compositor.
			void RefreshPreview(bool animate = true)
			{
				// After Cleanup nothing is drawn, even if a late change arrives.
				if (previewTornDown)
					return;
				int mode = visibleMode();
				// A hidden preview is not updated; the mode change that shows it calls this again.
				if (!SnapshotModeSupportsPreview(mode))
					return;
				// No snapshot means an empty box. The cache is not set, so a later snapshot always
				// redraws.
				if (initialImageSnapshot == null)
				{
					previewPanel.SetBitmap(null, 0, 0, animate: false);
					return;
				}
				bool isImageMode = mode == imageModeIndex;
				bool isAnimationMode = mode == animationModeIndex;
				bool isMiroMode = mode == miroModeIndex;
				// The legend comes from the tab being shown; Image uses the plain image bindings.
				var legendBinding = isAnimationMode ? animationLegendBinding : (isMiroMode ? miroLegendBinding : addLegendBinding);
				bool activeTransparent = isMiroMode ? miroTransparentBinding.Active : (!isAnimationMode && transparentBinding.Active);
				bool activeStats = isImageMode ? addStatsBinding.Active
					: isMiroMode && miroStatsBinding.Active;
				// Animation ignores the text-size slider and uses a scale of 1.
				float previewTextSizeScale = isAnimationMode
					? 1f
					: ImageExportTextSize.Normalize(textSizeBinding.CurrentValue / 100.0);
				(bool legend, bool stats, bool transparent, float legendScale) previewOptions
					= (legendBinding.Active, activeStats, activeTransparent, previewTextSizeScale);
				// Comparing against a null cache is false, so the first call or a reset cache
				// always draws. An identical option set returns here without rendering again.
				if (renderedPreviewOptions == previewOptions)
					return;

				if (!isImageMode && !isAnimationMode && !isMiroMode)
				{
					ShowPreviewFromSnapshot(previewOptions, animate);
					return;
				}
				// Nothing to composite, so the snapshot alone is shown.
				if (!legendBinding.Active && !activeStats)
				{
					ShowPreviewFromSnapshot(previewOptions, animate);
					return;
				}
				if (!AnalysisDescriptorFactory.TryForCurrent(out var descriptor) || descriptor == null)
				{
					ShowPreviewFromSnapshot(previewOptions, animate);
					return;
				}

				SKBitmap overlayPreview;
				int captureW, captureH;
				try
				{
					// The overlay scale is the host's scale times the text size, e.g. 1.5 × 1.25 =
					// 1.875. The result may be larger than the snapshot; captureW and captureH
					// mark the captured part so the panel can place the legend and statistics
					// bands.
					overlayPreview = ImageOverlayRenderer.RenderPreview(
						initialImageSnapshot, activeStats, legendBinding.Active,
						activeTransparent, descriptor, imagePreviewOverlayScale * previewTextSizeScale,
						out captureW, out captureH);
				}
				catch
				{
					ShowPreviewFromSnapshot(previewOptions, animate);
					return;
				}
				// The first bitmap never animates, because previewInitialized is still false.
				previewPanel.SetBitmap(overlayPreview, captureW, captureH, animate && previewInitialized);
				previewInitialized = true;
				renderedPreviewOptions = previewOptions;
			}

			void ShowPreviewFromSnapshot(
				(bool legend, bool stats, bool transparent, float legendScale) previewOptions, bool animate)
			{
				// SetBitmap takes ownership of the bitmap it receives, so a copy or a new
				// white-backed bitmap is passed and the snapshot itself is kept. Passing the whole
				// snapshot size as the capture means no overlay bands are drawn.
				if (previewOptions.transparent)
				{
					previewPanel.SetBitmap(initialImageSnapshot.Copy(), snapshotW, snapshotH,
						animate: animate && previewInitialized);
				}
				else
				{
					var flattened = FlattenOnWhite(initialImageSnapshot, snapshotW, snapshotH);
					previewPanel.SetBitmap(flattened, snapshotW, snapshotH, animate: animate && previewInitialized);
				}
				previewInitialized = true;
				renderedPreviewOptions = previewOptions;
			}

			// Only changes to Active trigger a redraw, not other property notifications.
			void PreviewSettingPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(BooleanBinding.Active))
					RefreshPreview(animate: true);
			}

			void TextSizePropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
					RefreshPreview(animate: true);
			}

			// Also restores the normal label when a transient hint expires.
			void UpdateAcceptHint()
			{
				if (acceptBtnRef == null)
					return;
				int mode = selectedType();
				acceptBtnRef.Text = mode == bakeModeIndex ? "Bake" : mode == miroModeIndex ? "Publish" : "Export";
			}

			// The visible binding is updated first, so the swap panel and
			// SnapshotModeSupportsPreview see the new mode before the preview refreshes. The
			// refresh does not animate, then layout and the host's resize follow.
			void ModePropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
					return;
				int mode = selectedType();
				visibleModeBindingNumeric.CurrentValue = mode;
				UpdateAcceptHint();
				UpdatePreviewVisibility();
				RefreshPreview(animate: false);
				panel.NeedsLayout?.Invoke();
				panel.MarkDirty();
				onModeChanged?.Invoke(mode, null);
			}

			// Removing a handler that is no longer attached does nothing in C#, so a second call
			// only sets the flag again.
			void Cleanup()
			{
				previewTornDown = true;
				addLegendBinding.PropertyChanged -= PreviewSettingPropertyChanged;
				addStatsBinding.PropertyChanged -= PreviewSettingPropertyChanged;
				transparentBinding.PropertyChanged -= PreviewSettingPropertyChanged;
				animationLegendBinding.PropertyChanged -= PreviewSettingPropertyChanged;
				miroLegendBinding.PropertyChanged -= PreviewSettingPropertyChanged;
				miroStatsBinding.PropertyChanged -= PreviewSettingPropertyChanged;
				miroTransparentBinding.PropertyChanged -= PreviewSettingPropertyChanged;
				textSizeBinding.PropertyChanged -= TextSizePropertyChanged;
				typeBindingNumeric.PropertyChanged -= ModePropertyChanged;
			}

			// Shows a short message on the accept button, then restores its label.
			void ShowTransientAcceptHint(string message)
			{
				acceptBtn.Text = message;
				acceptBtn.MarkDirty();
				// Stopping the earlier timer keeps its tick from restoring the label before the
				// new hint has shown for its full two seconds.
				acceptHintTimer?.Stop();
				acceptHintTimer = new System.Windows.Threading.DispatcherTimer
				{
					Interval = TimeSpan.FromMilliseconds(2000)
				};
				acceptHintTimer.Tick += (_, _) =>
				{
					acceptHintTimer.Stop();
					UpdateAcceptHint();
					acceptBtn.MarkDirty();
				};
				acceptHintTimer.Start();
			}

			// For example, an outerWidth of 340 gives 680 for Report, 640 for Site info and 340
			// for every other mode.
			double DialogWidth(int mode)
			{
				if (mode == reportModeIndex)
					return outerWidth * ReportWidthFactor;
				if (mode == siteInfoModeIndex)
					return SiteInfoDialogWidth;
				return outerWidth;
			}

			// Height the dialog needs for the given mode, measured before the swap so the host
			// can size the panel in one pass.
			double MeasurePanelHeight(int mode)
			{
				// Sums the heights of the visible children, adds the spacing between them (0 with
				// the current Spacing) and the 20 padding at top and bottom. Hidden panels are
				// made visible only while they are measured.
				float contentWidth = (float)DialogWidth(mode) - panel.Padding.Left - panel.Padding.Right;
				float height = 0f;
				int visibleCount = 0;
				bool showsPreview = SnapshotModeSupportsPreview(mode);
				foreach (Control child in panel.Children)
				{
					if (!child.Visible)
						continue;
					float childHeight;
					if (ReferenceEquals(child, previewSwap))
					{
						Control slot = showsPreview ? previewBlock : beforeOptionsSpacer;
						bool wasVisible = slot.Visible;
						slot.Visible = true;
						// The preview keeps the normal width in every mode, including the wider
						// Report mode.
						slot.Measure(new System.Drawing.SizeF(outerWidth - panel.Padding.Left - panel.Padding.Right, float.MaxValue));
						childHeight = slot.DesiredSize.Height;
						// Adds the change an expander's new open or closed state will make, which
						// its last layout does not show yet.
						if (showsPreview)
							childHeight += ExpanderHeightDelta(imageNamedViewsRef);
						slot.Visible = wasVisible;
					}
					else if (ReferenceEquals(child, swapPanel))
					{
						int slotIndex = Math.Clamp(mode, 0, swapChildren.Length - 1);
						var content = swapChildren[slotIndex];
						bool wasVisible = content.Visible;
						content.Visible = true;
						content.Measure(new System.Drawing.SizeF(contentWidth, float.MaxValue));
						childHeight = content.DesiredSize.Height;
						content.Visible = wasVisible;
						// The report's row is as tall as its taller column, each measured with its
						// expanders' pending changes.
						if (IncludeReportTab && slotIndex == reportModeIndex && reportLeft != null && reportRight != null)
						{
							float leftHeight = reportLeft.DesiredSize.Height + ExpanderHeightDelta(advancedExpander) + ExpanderHeightDelta(chaptersExpander);
							float rightHeight = reportRight.DesiredSize.Height + ExpanderHeightDelta(reportNamedViewsRef);
							childHeight = Math.Max(leftHeight, rightHeight);
						}
					}
					else
					{
						child.Measure(new System.Drawing.SizeF(contentWidth, float.MaxValue));
						childHeight = child.DesiredSize.Height;
					}
					height += childHeight;
					visibleCount++;
				}
				if (visibleCount > 1)
					height += (visibleCount - 1) * panel.Spacing;
				height += panel.Padding.Top + panel.Padding.Bottom;
				return height;
			}

			// The report previews exist only with the Report tab, hence the null checks. SetBitmap
			// takes ownership of the bitmap passed in.
			void SyncPerspectiveFrame(SKBitmap bitmap, int width, int height)
				=> reportPerspectivePreview?.SetBitmap(bitmap, width, height, animate: true);

			void SyncTopFrame(SKBitmap bitmap, int width, int height)
				=> reportTopPreview?.SetBitmap(bitmap, width, height, animate: true);

			void SyncImageSnapshot(SKBitmap bitmap, float overlayScale)
			{
				// Clearing the cache forces a redraw even when the options are unchanged, because
				// the snapshot itself is new.
				initialImageSnapshot = bitmap;
				imagePreviewOverlayScale = overlayScale;
				snapshotW = bitmap?.Width ?? 0;
				snapshotH = bitmap?.Height ?? 0;
				renderedPreviewOptions = null;
				RefreshPreview(animate: false);
			}
		}
	}
}
