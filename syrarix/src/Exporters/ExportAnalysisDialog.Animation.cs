/*
 * Builds the Animation tab. The active tab name decides whether the Wind or the Stormwater manager
 * supplies recordings, and that library loads its recordings for the active document if it holds
 * none yet. The recordings then appear as a list of toggle rows. The chosen entry sits in one
 * captured local that the list's setter writes and the returned getter reads. Its Id is also
 * stored in state.AnimationRecordingId, so the choice is restored the next time the dialog opens.
 * When no library or no recording is found, only a message label is shown and the getter returns
 * null.
 */
using System;
using System.Collections.Generic;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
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
		/// <summary>
		/// The legend binding and the recording getter are out parameters, so every return path
		/// below must assign both before it returns.
		/// </summary>
		static Panel BuildAnimationOptionsSection(out BooleanBinding addLegendBinding, out Func<SimulationRecordingEntry> getSelectedRecording,
			bool canAddLegend, ExportAnalysisState state)
		{
			// The legend starts off whenever the current analysis has no legend, even if the state
			// remembers it as on.
			addLegendBinding = new BooleanBinding { Active = canAddLegend && state.AnimationAddLegend };
			var panel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = Settings.ContentSpacing,
			};

			if (!TryGetCurrentAnimationRecordingLibrary(out var analysisNameAny, out var recordingLibraryAny))
			{
				// A getter that returns null tells the export code that no recording is selected;
				// the legend binding was already assigned above.
				getSelectedRecording = () => null;
				panel.AddChild(new Label("Switch to Wind or Stormwater to export a recorded animation.")
				{
					Font = LabelFont.Standard,
					IsEditable = false,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Alignment = TextAlignment.Middle
				});
				return panel;
			}

			// Loading is only attempted when the library is empty. The second check below decides
			// whether the load found anything.
			if (recordingLibraryAny.Recordings.Count == 0)
				recordingLibraryAny.LoadRecordingsForActiveDocument();

			if (recordingLibraryAny.Recordings.Count == 0)
			{
				getSelectedRecording = () => null;
				panel.AddChild(new Label($"No {analysisNameAny.ToLowerInvariant()} recordings are available yet.")
				{
					Font = LabelFont.Standard,
					IsEditable = false,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Alignment = TextAlignment.Middle
				});
				return panel;
			}

			// Falls back to the first recording when no Id is remembered or the remembered one is
			// no longer in the library. The chosen Id is written back so the state matches what
			// the list shows.
			var selected = FindPersistedRecording(recordingLibraryAny, state.AnimationRecordingId)
				?? recordingLibraryAny.Recordings[0];
			state.AnimationRecordingId = selected.Id;
			getSelectedRecording = () => selected;
			panel.AddChild(SectionHeader("Recording"));
			// The getter and setter passed here share the local selected with
			// getSelectedRecording. A click in the list is therefore what the export later reads.
			panel.AddChild(BuildAnimationRecordingList(recordingLibraryAny, () => selected, value =>
			{
				selected = value;
				state.AnimationRecordingId = value?.Id;
			}));

			if (canAddLegend)
			{
				// The top padding is SpaceSingle minus the panel's own spacing, clamped at zero,
				// so the total gap above the legend row comes to SpaceSingle.
				var controlRow = new StackPanel
				{
					Orientation = Orientation.Vertical,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Spacing = Settings.ContentSpacing,
					Padding = new Padding(0, Math.Max(0f, Settings.SpaceSingle - Settings.ContentSpacing), 0, 0)
				};
				AddImageOptionToggle(controlRow, "Legend", addLegendBinding, "Hide", "Show", 88f);
				panel.AddChild(controlRow);
			}
			return panel;
		}

		static Panel BuildAnimationRecordingList(IRecordingLibraryCapable recordingLibrary,
			Func<SimulationRecordingEntry> getSelected,
			Action<SimulationRecordingEntry> setSelected)
		{
			// Past four recordings the list scrolls at a fixed height of four rows plus three
			// gaps. For example, a row height of 24 and spacing of 4 give 4*24 + 3*4 = 108.
			const int visibleRecordingRows = 4;
			var rowHeight = Settings.SliderHeight;
			var spacing = Settings.ContentSpacing;
			var list = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = spacing,
				IsScrollable = recordingLibrary.Recordings.Count > visibleRecordingRows,
				AutoHideScrollbar = false,
				Padding = recordingLibrary.Recordings.Count > visibleRecordingRows
					? new Padding(0, 0, DateScrollGutterWidth, 0)
					: new Padding(0),
			};
			if (recordingLibrary.Recordings.Count > visibleRecordingRows)
				list.FixedHeight = visibleRecordingRows * rowHeight + (visibleRecordingRows - 1) * spacing;

			var buttons = new List<(SimulationRecordingEntry entry, Button button)>();
			// Compares by reference, so a row lights only when its entry is the very object the
			// getter returns.
			void RefreshSelection()
			{
				var current = getSelected();
				foreach (var pair in buttons)
				{
					var entry = pair.entry;
					pair.button.IsOn = ReferenceEquals(entry, current);
				}
			}

			foreach (var entry in recordingLibrary.Recordings)
			{
				var row = new Button(CreateAnimationRecordingRow(entry))
				{
					HorizontalAlignment = HorizontalAlignment.Stretch,
					FixedHeight = rowHeight,
					CornerRadius = 4f,
					IsToggle = true,
				};
				buttons.Add((entry, row));
				// A toggle button on its own would leave the previously chosen row on, so every
				// row is re-synced after the selection changes.
				row.Clicked.Subscribe(_ =>
				{
					setSelected(entry);
					RefreshSelection();
				});
				list.AddChild(row);
			}

			// Lights the row of the restored selection before any click.
			RefreshSelection();
			return list;
		}

		static Control CreateAnimationRecordingRow(SimulationRecordingEntry entry)
		{
			var row = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				ChildAlignment = LayoutAlignment.Stretch,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Padding = new Padding(0)
			};
			var createdAt = entry.CreatedAt;
			row.AddChild(new Label(createdAt.ToString("g"))
			{
				Font = LabelFont.RelativeSmall,
				IsEditable = false,
				Padding = new Padding(0),
				Alignment = TextAlignment.Start,
				HorizontalAlignment = HorizontalAlignment.Stretch,
			});
			// The duration is multiplied by TimeUnitScale to give the seconds that
			// FormatAnimationDuration expects.
			row.AddChild(new Label(FormatAnimationDuration(entry.Duration * entry.TimeUnitScale))
			{
				Font = LabelFont.RelativeSmall,
				IsEditable = false,
				Padding = new Padding(0),
				Alignment = TextAlignment.End,
				FixedWidth = 54
			});
			return row;
		}

		/// <summary>
		/// Negative values become 0 and fractions are dropped. Under an hour the result is
		/// minutes:seconds, e.g. 125.7 gives 125, shown as "02:05". From an hour on it is
		/// hours:minutes, e.g. 3725 gives "01:02", and the seconds are not shown.
		/// </summary>
		static string FormatAnimationDuration(double seconds)
		{
			var totalSeconds = (int)Math.Floor(Math.Max(0, seconds));
			if (totalSeconds < 3600)
				return $"{totalSeconds / 60:D2}:{totalSeconds % 60:D2}";
			return $"{totalSeconds / 3600:D2}:{(totalSeconds % 3600) / 60:D2}";
		}

		/// <summary>
		/// A linear search by Id. It returns null when no Id is given or nothing matches, which
		/// makes the caller fall back to the first recording.
		/// </summary>
		static SimulationRecordingEntry FindPersistedRecording(IRecordingLibraryCapable recordingLibrary,
			Guid? recordingId)
		{
			if (!recordingId.HasValue)
				return null;
			foreach (var entry in recordingLibrary.Recordings)
			{
				if (entry.Id == recordingId.Value)
					return entry;
			}
			return null;
		}

		// Recordings exist for the Wind and Stormwater analyses; the active tab decides which library is used.
		static bool TryGetCurrentAnimationRecordingLibrary(out string analysisName,
			out IRecordingLibraryCapable recordingLibrary)
		{
			analysisName = string.Empty;
			recordingLibrary = null;

			// The tab name is compared ordinally against the Wind and Stormwater label strings, so
			// any other tab, or no tab, yields false.
			var activeTabName = SyrarixData.GlobalSettings.ActiveTabName?.Text;
			var managerCollection = SyrarixData.AnalysisManagerCollection;
			if (managerCollection == null || string.IsNullOrWhiteSpace(activeTabName))
				return false;

			if (string.Equals(activeTabName, Strings.Wind_Label, StringComparison.Ordinal))
			{
				analysisName = Strings.Wind_Label;
				recordingLibrary = managerCollection.WindManager;
				return true;
			}

			if (string.Equals(activeTabName, Strings.Stormwater_Label, StringComparison.Ordinal))
			{
				analysisName = Strings.Stormwater_Label;
				recordingLibrary = managerCollection.StormwaterManager;
				return true;
			}

			return false;
		}
	}
}
