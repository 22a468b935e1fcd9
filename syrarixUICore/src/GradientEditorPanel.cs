/*
 * Edits a cloned Draft of a gradient and previews it live. Stop or stepped changes on the Draft
 * schedule one copy into the source binding on the next animation frame. Reset, import and the
 * Smooth/Stepped toggle push changes at once. Cancel, Escape and Dispose copy the
 * construction-time snapshot back if a preview ever ran. Apply saves the Draft as a preset, passes
 * it to the apply callback and keeps the previewed look. The three flags are shared by every entry
 * point, and once _finished is set every action is ignored.
 */
using System.Drawing;
using System.ComponentModel;
using System.Reactive.Linq;
using syrarix.Data;

namespace syrarix.UI.Core;

public sealed class GradientEditorPanel : StackPanel, IGradientPresetDropTarget
{
	/// <summary>
	/// _source receives live previews; _original is the snapshot used by Reset and by restore on
	/// Cancel or Dispose.
	/// </summary>
	private readonly GradientBinding _source, _original;
	private readonly GradientPresetStore _store;
	private readonly Action<GradientBinding> _apply;
	private readonly Action _close;
	private readonly Label _error;
	/// <summary>
	/// _previewPending coalesces changes within a frame into one copy, _previewed limits restore to
	/// cases where the source was touched, and _finished ends all editing.
	/// </summary>
	private bool _previewPending, _previewed, _finished;

	public GradientBinding Draft { get; }
	public string PresetCategory { get; }
	/// <summary>
	/// Set only after a successful Apply.
	/// </summary>
	public CustomGradientPreset? SavedPreset { get; private set; } = null;
	public GradientEditorCanvas Canvas { get; }
	public Action<GradientStop>? EditColorStop { get; set; }

	/// <summary>
	/// Mirrors Draft.Stepped for the toggle; OnDraftChanged syncs it from the Draft and
	/// OnInterpolationChanged writes toggle changes back.
	/// </summary>
	private readonly BooleanBinding _steppedMode = new BooleanBinding();

	public GradientEditorPanel(GradientBinding source, GradientPresetStore store, Action<GradientBinding> apply, Action close, string? category = null)
	{
		_source = source;
		_store = store;
		PresetCategory = GradientAssetCatalog.NormalizeGroup(category);
		_apply = apply;
		_close = close;
		_original = Clone(source);
		// Separate clones, so editing Draft can never alter the restore snapshot.
		Draft = Clone(source);
		Padding = new Padding(0);
		Spacing = 4f;
		HorizontalAlignment = HorizontalAlignment.Stretch;
		VerticalAlignment = VerticalAlignment.Stretch;

		// The lambda reads EditColorStop at click time, so the host can assign it after
		// construction.
		Canvas = new GradientEditorCanvas(Draft)
		{
			EditColorStop = stop => EditColorStop?.Invoke(stop),
		};
		AddChild(Canvas);
		_error = new Label("")
		{
			IsEditable = false,
			Visible = false,
			FixedHeight = 20,
			Padding = new Padding(14, 0, 14, 0),
		};
		AddChild(_error);

		// Built after Draft exists because it reads Draft.FixedStepped; it is not added as a child
		// but placed by ConfigureFloatingPanel.
		ChromeHeader = CreatePresetActions();

		var buttons = new ActionButtons { Orientation = Orientation.Horizontal, Spacing = 2f, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
		AddButton(buttons, "Reset", Reset);
		AddButton(buttons, "Cancel", Cancel);
		AddButton(buttons, "Apply", () => { Apply(); });

		var bottomBar = new StackPanel() { Orientation = Orientation.Horizontal, FixedHeight = 28, Spacing = 6f, Padding = new Padding(14, 0, 14, 0) };
		bottomBar.AddChild(new Label("Double click to add | Delete to remove | Double click label to edit")
		{
			IsEditable = false,
			Font = LabelFont.Small,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
		});

		bottomBar.AddChild(buttons);
		AddChild(bottomBar);

		// Subscribed last, so setup does not schedule a preview; FinishPreview detaches it.
		Draft.PropertyChanged += OnDraftChanged;
	}

	public void ConfigureFloatingPanel(DockablePanel panel)
	{
		// Keep the shared close X away from the content edge without changing
		// the gradient editor's controls that intentionally extend full width.
		panel.Padding = new Padding(0, panel.Padding.Top, 0, panel.Padding.Bottom);
		// The right padding absorbs the close glyph's own inset, e.g. an inset of 4 gives 10, so
		// both edges total 14.
		panel.HeaderPadding = new Padding(14, 0, 14f - panel.CloseGlyphRightInset, 0);
		panel.SetHeaderAccessory(ChromeHeader);
	}

	private static void AddButton(Panel parent, string text, Action action)
	{
		var button = new Button(text, null) { HorizontalAlignment = HorizontalAlignment.Stretch };
		button.Clicked.Subscribe(_ => action());
		parent.AddChild(button);
	}

	private void OnDraftChanged(object? sender, PropertyChangedEventArgs e)
	{

		if (_finished) return;
		// Synced before the pending check so the toggle follows every change, even when a preview
		// is already queued.
		if (e.PropertyName is nameof(GradientBinding.Stops) or nameof(GradientBinding.Stepped)) _steppedMode.Active = Draft.Stepped;
		// A preview is already queued for the next frame, so later changes are picked up by that
		// same copy.
		if (_previewPending) return;

		if (e.PropertyName is not nameof(GradientBinding.Stops) and not nameof(GradientBinding.Stepped)) return;
		_previewPending = true;
		// Registering makes UpdateAnimation run next frame, where Preview performs the copy.
		AnimationManager.Register(this, true);
		NeedsAnimation?.Invoke();
	}

	public override bool UpdateAnimation(float deltaTime)
	{
		if (IsDisposed || _finished) return false;
		var more = base.UpdateAnimation(deltaTime);
		Preview();
		// Preview clears the flag, so animation normally stops after one frame unless the base
		// still animates.
		return more || _previewPending;
	}

	private void Preview()
	{
		if (!_previewPending || _finished) return;
		_previewPending = false;
		_previewed = true;
		// The whole appearance is copied, so the rest of the UI shows the edit before Apply.
		_source.CopyAppearanceFrom(Draft);
	}

	/// <summary>
	/// Idempotent; restore is true for Cancel and Dispose and false for Apply.
	/// </summary>
	private void FinishPreview(bool restore)
	{
		if (_finished) return;
		_finished = true;
		_previewPending = false;
		Draft.PropertyChanged -= OnDraftChanged;
		AnimationManager.Unregister(this);
		// Skipped when nothing was previewed, since the source still matches the snapshot.
		if (restore && _previewed) _source.CopyAppearanceFrom(_original);
	}

	public void Cancel()
	{
		if (_finished || IsDisposed) return;
		Canvas.ClearSelection();
		FinishPreview(true);
		_close();
	}

	/// <summary>
	/// Dispose without Apply reverts the source like Cancel but does not call the close callback.
	/// </summary>
	public override void Dispose()
	{
		if (IsDisposed) return;
		FinishPreview(true);
		_steppedMode.PropertyChanged -= OnInterpolationChanged;
		// ChromeHeader lives in the dock header rather than this panel, so it is disposed
		// explicitly.
		ChromeHeader.Dispose();
		base.Dispose();
	}

	internal static GradientBinding Clone(GradientBinding source)
	{
		// New GradientStop objects are built so the clone's stops do not alias the source's.
		var clone = new GradientBinding(source.Stops.Select(stop => new GradientStop(stop.Position, stop.Color, stop.Label)), source.Name, source.Stepped)
		{
			Unit = source.Unit,
			ShowLabels = source.ShowLabels,
			FixedStepped = source.FixedStepped,
		};
		clone.MinValue.ReadAllValuesFromBinding(source.MinValue);
		clone.MaxValue.ReadAllValuesFromBinding(source.MaxValue);
		clone.Decimal.ReadAllValuesFromBinding(source.Decimal);
		clone.FilterStart.ReadAllValuesFromBinding(source.FilterStart);
		clone.FilterEnd.ReadAllValuesFromBinding(source.FilterEnd);
		return clone;
	}

	public void Reset()
	{
		if (_finished || IsDisposed) return;
		Canvas.ClearSelection();
		Draft.CopyAppearanceFrom(_original);
		// Pushes the restored look immediately instead of waiting a frame; it does nothing if no
		// change was raised.
		Preview();
		_error.Visible = false;
	}

	public bool Apply()
	{
		if (_finished || IsDisposed) return false;
		// Commits an in-progress value edit so the saved preset contains it.
		Canvas.CommitValueEdit();
		try
		{
			// If Save throws, nothing after it runs, so the editor stays open with the preview
			// still active.
			var saved = _store.Save(Draft, PresetCategory);
			SavedPreset = saved;
			// The store's name is used and may differ from the Draft's.
			Draft.Name = saved.Name;
			_apply(Draft);
			// Runs after _apply without restore, so the source keeps the applied look.
			FinishPreview(false);
			_close();
			return true;
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
		{
			ShowPresetError("Could not save custom gradient.", exception);
			return false;
		}
	}
	protected override bool HandlesKeyDown => true;
	protected override void OnKeyDown(KeyEvent e)
	{
		if (e.Handled) return;
		if (e.Key == ControlKey.Escape)
		{
			e.Handled = true;
			Cancel();
			return;
		}

		// Enter applies; other keys stay unhandled for parents.
		if (e.Key != ControlKey.Enter) return;
		e.Handled = true;
		Apply();
	}

	private sealed class ActionButtons : StackPanel
	{
		public override void Arrange(RectangleF finalRect)
		{
			// Keep the three buttons compact without changing the shared
			// footer height or the editor body's full-area measurement.
			var width = MathF.Min(270, finalRect.Width);
			// A 400-wide slot yields width 270 at X = Right - 270; slots narrower than 270 use
			// their full width.
			base.Arrange(finalRect with { X = finalRect.Right - width, Width = width });
		}
	}

	private Control CreateInterpolationToggle()
	{
		// Set before subscribing, so this initial sync does not write back into the Draft.
		_steppedMode.Active = Draft.Stepped;
		var toggle = new SegmentedToggle
		{
			LeftContent = new Label("Smooth") { IsEditable = false, Font = LabelFont.Small, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
			RightContent = new Label("Stepped") { IsEditable = false, Font = LabelFont.Small, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
			Binding = _steppedMode,
			FixedWidth = 140f,
			FixedHeight = 22f,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
		};
		_steppedMode.PropertyChanged += OnInterpolationChanged;
		return toggle;
	}

	private void OnInterpolationChanged(object? sender, PropertyChangedEventArgs e)
	{
		// The equality check breaks the loop when OnDraftChanged itself set Active from the Draft.
		if (_finished || IsDisposed || e.PropertyName != nameof(BooleanBinding.Active) || Draft.Stepped == _steppedMode.Active) return;
		Canvas.CommitValueEdit();
		Draft.Stepped = _steppedMode.Active;
		// Previews at once; the Stepped change also queued a frame preview, which Preview clears.
		Preview();
		Canvas.SetFocus();
	}

	public Control? ChromeHeader { get; }
	public Func<string, string?>? RequestExportPath { get; set; }
	public Func<string?>? RequestImportPath { get; set; }
	private Control CreatePresetActions()
	{
		var row = new StackPanel() { Orientation = Orientation.Horizontal, Spacing = 2f, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
		AddPresetButton(row, "syrarix.UI.Core.Icons.Gradient_Export.svg", "Export", () =>
		{
			Canvas.CommitValueEdit();
			// A null path from the host, or no host callback, means the export is cancelled.
			if (RequestExportPath?.Invoke(Draft.Name) is string path) ExportPreset(path);
		});
		AddPresetButton(row, "syrarix.UI.Core.Icons.Gradient_Import.svg", "Import", () =>
		{
			if (RequestImportPath?.Invoke() is string path) ImportPreset(path);
		});

		// The toggle appears only when the binding does not fix stepped mode.
		if (!Draft.FixedStepped.HasValue)
		{
			row.AddChild(new Panel { FixedWidth = 12f, HorizontalAlignment = HorizontalAlignment.Left });
			row.AddChild(CreateInterpolationToggle());
		}
		return row;
	}

	private void AddPresetButton(Panel parent, string resource, string tooltip, Action action)
	{
		var icon = Icon.FromEmbeddedResource(resource);
		icon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
		icon.HorizontalAlignment = HorizontalAlignment.Center;
		icon.VerticalAlignment = VerticalAlignment.Center;
		void onColorChanged(ColorKey key) { if (key == ColorKey.IconColor) icon.TintColor = StyleManager.GetColor(key); }
		StyleManager.ColorChanged += onColorChanged;
		// Unsubscribes when the icon is disposed so the static event does not hold it.
		icon.TrackDispose(() => StyleManager.ColorChanged -= onColorChanged);
		var button = new Button(icon, null)
		{
			FixedWidth = 22f,
			FixedHeight = 22f,
			Padding = new Padding(3),
			CornerRadius = 4f,
			OffColor = SkiaSharp.SKColors.Transparent,
			VerticalAlignment = VerticalAlignment.Center,
			TooltipText = tooltip,
			TooltipAnchor = Anchor.TopCenter,
			TooltipOffset = new SizeF(0, -5f)
		};

		button.Clicked.Subscribe(_ =>
		{
			if (_finished || IsDisposed) return;
			// Popups close before the action, which may open a file dialog.
			button.CloseActivePopups();
			try
			{
				action();
			}
			finally
			{
				// The import/export file dialog is modal. When it returns, give
				// keyboard focus back to the editor so interpolation/stop
				// keyboard editing remains usable without extra clicks.
				if (!_finished && !IsDisposed)
					Canvas.SetFocus();
			}
		});

		parent.AddChild(button);
	}

	public bool ExportPreset(string path)
	{
		if (_finished || IsDisposed) return false;
		Canvas.CommitValueEdit();
		try
		{
			// Exports the Draft, not the source, and clears any earlier error on success.
			GradientPresetStore.Export(path, Draft);
			_error.Visible = false;
			return true;
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
		{
			ShowPresetError($"Could not export gradient preset.", exception);
			return false;
		}
	}

	public bool ImportPreset(string path)
	{
		if (_finished || IsDisposed) return false;
		try
		{
			var imported = GradientPresetStore.Import(path);
			// The imported gradient goes through ApplyGradientPreset's validation; an invalid file
			// returns false with no error shown.
			return ApplyGradientPreset(imported);
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
		{
			ShowPresetError($"Could not import gradient preset.", exception);
			return false;
		}
	}


	public bool CanAcceptGradientPreset => !_finished && !IsDisposed;

	public bool ApplyGradientPreset(GradientBinding preset)
	{
		// Also serves drag-and-drop through IGradientPresetDropTarget, so finished panels and
		// invalid presets are refused.
		if (!CanAcceptGradientPreset || !GradientPresetDrop.IsValid(preset)) return false;
		// Keep the panel's minimum-stop count and selection identity from
		// being replaced by a preset that could otherwise invalidate a
		// mouse gesture or context-menu selection captured from the panel.
		Canvas.ClearSelection();
		Draft.CopyAppearanceFrom(preset);
		// Pushes the new look into the source immediately.
		Preview();
		_error.Visible = false;
		Canvas.SetFocus();
		return true;
	}

	private void ShowPresetError(string message, Exception exception)
	{
		_error.Text = message;
		// The label shows a short message while the exception detail goes into its tooltip.
		_error.TooltipText = exception.Message;
		_error.Visible = true;
		// Showing the label changes layout, so the host is asked to relayout.
		NeedsLayout?.Invoke();
	}
}
