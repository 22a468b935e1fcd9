/*
 * Builds the Report tab's Chapters and Advanced expanders. The chapter toggles edit nine bindings
 * returned as a tuple, where Intro and Outro are merged toggles that switch several chapters
 * together. The Advanced list shows the key events from KeyEventSchedule as locked rows, followed
 * by editable custom dates. The custom dates live in a copy of state.CustomDates that is returned
 * through customDates. Adding or editing a date moves it to the first free day, so no two rows
 * share a month and day. RefreshDateList rebuilds every row after an add or remove and reports the
 * new size through onListResized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using syrarix.Data;
using syrarix.Exporters.Report;
using syrarix.UI;
using syrarix.UI.Core;
using SkiaSharp;
using Button = syrarix.UI.Core.Button;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using Settings = syrarix.UI.Settings;
using StackPanel = syrarix.UI.Core.StackPanel;

using Orientation = syrarix.UI.Core.Orientation;
namespace syrarix.Exporters
{
	public static partial class ExportAnalysisDialog
	{
		// Report tab, left column below the logo: chapter toggles and the key/custom dates list.
		static Panel BuildReportDatesSection(out List<(int month, int day)> customDates,
			out Expander advancedRef, out Expander chaptersRef,
			out (BooleanBinding introduction, BooleanBinding executiveSummary, BooleanBinding futureClimateProjections,
				BooleanBinding sunlight, BooleanBinding wind, BooleanBinding microclimate,
				BooleanBinding methodology, BooleanBinding glossary, BooleanBinding stormwater) chapterBindings,
			Action onListResized,
			ExportAnalysisState state,
			float nameColumnWidth = 160f, float columnWidth = 440f)
		{
			// A copy, so state keeps the old dates until the dialog captures its state.
			var localCustomDates = new List<(int month, int day)>(state.CustomDates);
			customDates = localCustomDates;

			var container = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = 8f,
			};

			var introductionBinding = new BooleanBinding { Active = state.IncludeIntegratedDesignApproach };
			var executiveSummaryBinding = new BooleanBinding { Active = state.IncludeExecutiveSummary };
			var futureClimateBinding = new BooleanBinding { Active = state.IncludeFutureClimateProjections };
			var sunlightBinding = new BooleanBinding { Active = state.IncludeSunlight };
			var windBinding = new BooleanBinding { Active = state.IncludeWind };
			var microclimateBinding = new BooleanBinding { Active = state.IncludeMicroclimate };
			var methodologyBinding = new BooleanBinding { Active = state.IncludeMethodology };
			var glossaryBinding = new BooleanBinding { Active = state.IncludeGlossary };
			// Stormwater starts off whenever that chapter is disabled, whatever the state
			// remembers.
			var stormwaterBinding = new BooleanBinding { Active = IncludeStormwaterChapter && state.IncludeStormwater };
			chapterBindings = (introductionBinding, executiveSummaryBinding, futureClimateBinding,
							   sunlightBinding, windBinding, microclimateBinding, methodologyBinding, glossaryBinding, stormwaterBinding);

			var chaptersExpanderControl = new Expander("Chapters")
			{
				IsExpanded = true,
				ShowArrow = true,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			var chaptersList = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Padding = new Padding(0, 8, 0, 8),
				Spacing = Settings.ContentSpacing,
			};

			// Intro and Outro each switch several chapters at once.
			var introBinding = MergedChapterBinding(introductionBinding, executiveSummaryBinding, futureClimateBinding);
			var outroBinding = MergedChapterBinding(methodologyBinding, glossaryBinding);
			AddImageOptionToggle(chaptersList, "Intro", introBinding, "Skip", "Include", nameColumnWidth,
				"Contains: Design approach, Executive summary, Climate projections");
			AddImageOptionToggle(chaptersList, "Sunlight", sunlightBinding, "Skip", "Include", nameColumnWidth);
			AddImageOptionToggle(chaptersList, "Wind", windBinding, "Skip", "Include", nameColumnWidth);
			AddImageOptionToggle(chaptersList, "Microclimate", microclimateBinding, "Skip", "Include", nameColumnWidth);
			if (IncludeStormwaterChapter)
				AddImageOptionToggle(chaptersList, "Stormwater", stormwaterBinding, "Skip", "Include", nameColumnWidth);
			AddImageOptionToggle(chaptersList, "Outro", outroBinding, "Skip", "Include", nameColumnWidth,
				"Contains: Methodology, Glossary");

			chaptersExpanderControl.AddChild(chaptersList);
			container.AddChild(chaptersExpanderControl);
			chaptersExpanderControl.IsExpanded = true;
			chaptersRef = chaptersExpanderControl;

			var advancedExpanderControl = new Expander("Advanced")
			{
				IsExpanded = true,
				ShowArrow = true,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			float dateColumnGap = Settings.ContentSpacing;
			float rowSpacing = Settings.ContentSpacing;
			// The name column here is the given width minus one gap, at least 40.
			float dateNameWidth = Math.Max(40f, nameColumnWidth - dateColumnGap);
			var advancedContent = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Padding = new Padding(0, 8, 0, 8),
				Spacing = Settings.ContentSpacing * 2f,
			};
			// Sixteen 22 px rows plus their gaps; longer lists scroll.
			float capHeight = 352f + 15f * rowSpacing;
			var dateListPanel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = rowSpacing,
				IsScrollable = true,
				Padding = new Padding(0, 0, DateScrollGutterWidth, 0),
				AutoHideScrollbar = false
			};

			var addDateButton = new Button("+ Add date")
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				FixedHeight = 24,
				CornerRadius = 4f,
				Font = LabelFont.Standard,
			};
			var addDateRow = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Spacing = dateColumnGap,
				FixedHeight = 24f
			};
			addDateRow.AddChild(new Panel { FixedWidth = dateNameWidth });
			addDateRow.AddChild(addDateButton);
			addDateButton.Clicked.Subscribe(_ =>
			{
				var now = DateTime.Now;
				int month = now.Month;
				// Starts from today's month and day. If a key event or another row already uses
				// that day, it moves forward to the next free day and wraps to the 1st after the
				// month's end.
				int day = FirstFreeDay(month, now.Day, direction: 1, selfIndex: -1);
				localCustomDates.Add((month, day));
				RefreshDateList();
			});

			advancedContent.AddChild(dateListPanel);
			advancedContent.AddChild(addDateRow);
			advancedExpanderControl.AddChild(advancedContent);
			container.AddChild(advancedExpanderControl);

			RefreshDateList();
			// The remembered open state is applied only after the list is built.
			advancedExpanderControl.IsExpanded = state.AdvancedExpanded;
			advancedRef = advancedExpanderControl;
			return container;

			float DateValueWidth(bool scrolling)
			{
				// Two value columns share what is left after the name, the 20-wide remove button
				// and three gaps, at least 36 each. For example, 312 wide with a 152 name and a
				// gap of 8 gives (312 − 152 − 20 − 24) / 2 = 58.
				float available = columnWidth - (scrolling ? DateScrollGutterWidth : 0f);
				return Math.Max(36f, (available - dateNameWidth - 20f - dateColumnGap * 3f) * 0.5f);
			}

			Panel CustomDateRow(string name, NumericalBinding month, NumericalBinding day, Action onRemove, float valueWidth)
			{
				var row = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Spacing = dateColumnGap,
					FixedHeight = 22f
				};
				row.AddChild(new Label(name)
				{
					Font = LabelFont.Standard,
					IsEditable = false,
					FixedWidth = dateNameWidth,
					Alignment = TextAlignment.Start,
					VerticalAlignment = VerticalAlignment.Center
				});
				row.AddChild(DateSliderCell(month, valueWidth, isMonth: true));
				row.AddChild(DateSliderCell(day, valueWidth));
				var removeButton = new Button(new DialogCloseGlyph(8f))
				{
					FixedWidth = 20f,
					FixedHeight = 20f,
					CornerRadius = 4f,
					Padding = new Padding(0),
					VerticalAlignment = VerticalAlignment.Center
				};
				removeButton.Clicked.Subscribe(_ => onRemove());
				row.AddChild(removeButton);
				return row;
			}

			Panel KeyEventRow(string name, DateTime date, float valueWidth)
			{
				var row = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					Spacing = dateColumnGap,
					FixedHeight = 22f
				};
				row.AddChild(new Label(name)
				{
					Font = LabelFont.Standard,
					IsEditable = false,
					FixedWidth = dateNameWidth,
					Alignment = TextAlignment.Start,
					VerticalAlignment = VerticalAlignment.Center
				});
				row.AddChild(ReadOnlyDateCell(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(date.Month), valueWidth, 22f));
				row.AddChild(ReadOnlyDateCell(date.Day.ToString(CultureInfo.InvariantCulture), valueWidth, 22f));
				var lockIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Lock_Closed.svg");
				lockIcon.TintColor = StyleManager.GetColor(ColorKey.SecondaryText);
				lockIcon.HorizontalAlignment = HorizontalAlignment.Center;
				lockIcon.VerticalAlignment = VerticalAlignment.Center;
				var lockButton = new Button(lockIcon)
				{
					FixedWidth = 20f,
					FixedHeight = 20f,
					CornerRadius = 4f,
					Padding = new Padding(4f),
					IsEnabled = false,
					TooltipText = "Key events are always included.",
					TooltipAnchor = Anchor.Above
				};
				row.AddChild(lockButton);
				return row;
			}

			// selfIndex skips the row being edited; −1 checks every custom row. Key events always
			// count as taken.
			bool IsDateTaken(int month, int day, int selfIndex)
			{
				for (int i = 0; i < localCustomDates.Count; i++)
				{
					if (i != selfIndex && localCustomDates[i].month == month && localCustomDates[i].day == day)
						return true;
				}
				foreach (var (_, date) in KeyEventRows())
				{
					if (date.Month == month && date.Day == day)
						return true;
				}
				return false;
			}

			// Next day in the month (wrapping around, in the given direction) that no other row uses.
			int FirstFreeDay(int month, int day, int direction, int selfIndex)
			{
				// For example, month 4 (30 days), day 30, direction 1: the step 1 candidate is 31
				// and wraps to 1. With direction −1 from day 1 the candidate 0 wraps to 30. If
				// every day is taken, the clamped starting day is returned.
				int daysInMonth = DaysInMonth(month);
				day = Math.Clamp(day, 1, daysInMonth);
				for (int step = 0; step < daysInMonth; step++)
				{
					int candidate = day + direction * step;
					candidate = ((candidate - 1) % daysInMonth + daysInMonth) % daysInMonth + 1;
					if (!IsDateTaken(month, candidate, selfIndex))
						return candidate;
				}
				return day;
			}

			void RefreshDateList()
			{
				dateListPanel.Children.Clear();
				// Scrolling starts once key events and custom dates together exceed 16 rows.
				bool scrolling = KeyEventRows().Count() + localCustomDates.Count > 16;
				float valueWidth = DateValueWidth(scrolling);
				dateListPanel.Padding = new Padding(0, 0, scrolling ? DateScrollGutterWidth : 0f, 0);
				foreach (var (name, date) in KeyEventRows())
					dateListPanel.AddChild(KeyEventRow(name, date, valueWidth));
				for (int i = 0; i < localCustomDates.Count; i++)
				{
					// The index is captured per row. Each removal rebuilds the list, so the
					// indices stay valid.
					int index = i;
					var (month, day) = localCustomDates[i];
					var rowMonth = new NumericalBinding { MinValue = 1, MaxValue = 12, CurrentValue = month };
					var rowDay = new NumericalBinding { MinValue = 1, MaxValue = DaysInMonth(month), CurrentValue = day };
					// lastDay holds the previous day, so a slider move can be told as up or down.
					int lastDay = day;
					// Set while the code corrects the day itself, so the day handler ignores that
					// change.
					bool adjusting = false;
					rowMonth.PropertyChanged += (_, e) =>
					{
						if (e.PropertyName != nameof(NumericalBinding.CurrentValue) || adjusting)
							return;
						// Shrinks the day range first; e.g. March 31 moved to April becomes 30,
						// and then moves forward if that day is taken.
						int newMonth = Math.Clamp((int)rowMonth.CurrentValue, 1, 12);
						rowDay.MaxValue = DaysInMonth(newMonth);
						if (rowDay.CurrentValue > rowDay.MaxValue)
							rowDay.CurrentValue = rowDay.MaxValue;
						int freeDay = FirstFreeDay(newMonth, (int)rowDay.CurrentValue, 1, index);
						if (freeDay != (int)rowDay.CurrentValue)
						{
							adjusting = true;
							rowDay.CurrentValue = freeDay;
							adjusting = false;
						}
						lastDay = freeDay;
						localCustomDates[index] = (newMonth, freeDay);
					};
					rowDay.PropertyChanged += (_, e) =>
					{
						if (e.PropertyName != nameof(NumericalBinding.CurrentValue) || adjusting)
							return;
						int currentMonth = (int)rowMonth.CurrentValue;
						int requestedDay = (int)rowDay.CurrentValue;
						// Moving up searches forward and moving down searches backward, so the
						// slider steps over a taken day in its direction of travel. For example,
						// with lastDay 20, a taken 21 becomes 22 and a taken 19 becomes 18.
						int freeDay = FirstFreeDay(currentMonth, requestedDay, requestedDay >= lastDay ? 1 : -1, index);
						if (freeDay != requestedDay)
						{
							adjusting = true;
							rowDay.CurrentValue = freeDay;
							adjusting = false;
						}
						lastDay = freeDay;
						localCustomDates[index] = (currentMonth, freeDay);
					};
					dateListPanel.AddChild(CustomDateRow("Custom date", rowMonth, rowDay, () =>
					{
						localCustomDates.RemoveAt(index);
						RefreshDateList();
					}, valueWidth));
				}
				dateListPanel.FixedHeight = scrolling ? capHeight : (float?)null;
				dateListPanel.NeedsLayout?.Invoke();
				dateListPanel.MarkDirty();
				onListResized?.Invoke();
			}
		}

		/// <summary>
		/// Keeps only the name and calendar date, which is all the rows and the taken-day check
		/// need.
		/// </summary>
		static IEnumerable<(string name, DateTime date)> KeyEventRows()
			=> KeyEventSchedule().Select(e => (e.name, e.start.Date));

		/// <summary>
		/// Each event starts at its date plus the start hour and carries a span. The accept handler
		/// also reads this schedule for the exported key events.
		/// </summary>
		static IEnumerable<(string name, DateTime start, int span)> KeyEventSchedule()
		{
			yield return ("Equinox",
				ReportHelpers.VernalEquinox.AddHours(ReportHelpers.VernalEquinoxHours.Item1),
				ReportHelpers.VernalEquinoxHours.Item2);
			yield return ("Summer solstice",
				ReportHelpers.SummerSolstice.AddHours(ReportHelpers.SummerSolsticeHours.Item1),
				ReportHelpers.SummerSolsticeHours.Item2);
			yield return ("Winter solstice",
				ReportHelpers.WinterSolstice.AddHours(ReportHelpers.WinterSolsticeHours.Item1),
				ReportHelpers.WinterSolsticeHours.Item2);
		}

		static Panel ReadOnlyDateCell(string text, float width, float height)
		{
			var cell = new StackPanel
			{
				Orientation = Orientation.Vertical,
				ChildAlignment = LayoutAlignment.Center,
				BackgroundColor = StyleManager.GetColor(ColorKey.SubUIBg),
				CornerRadius = 4f,
				FixedWidth = width,
				FixedHeight = height,
				VerticalAlignment = VerticalAlignment.Center
			};
			cell.AddChild(new Label(text)
			{
				Font = LabelFont.Standard,
				IsEditable = false,
				Alignment = TextAlignment.Middle,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				OverrideTextColor = StyleManager.GetColor(ColorKey.DefaultText).WithAlpha(150)
			});
			return cell;
		}

		// February allows the 29th so a date can be picked independently of the year.
		static int DaysInMonth(int month)
		{
			switch (month)
			{
				case 2:
					return 29;
				case 4:
				case 6:
				case 9:
				case 11:
					return 30;
				default:
					return 31;
			}
		}

		// A toggle that is on when all members are on, and switches all of them together.
		static BooleanBinding MergedChapterBinding(params BooleanBinding[] members)
		{
			// On only when every member is on. Later changes to members do not update the merged
			// toggle; only its own changes are pushed to them.
			var merged = new BooleanBinding { Active = members.All(m => m.Active) };
			merged.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName != nameof(BooleanBinding.Active))
					return;
				foreach (var member in members)
					member.Active = merged.Active;
			};
			return merged;
		}

		static Panel DateSliderCell(NumericalBinding binding, float width, bool isMonth = false)
		{
			var cell = new StackPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				FixedWidth = width,
				FixedHeight = 22f
			};
			Slider slider;
			// Days use a whole-number slider; months use MonthSlider on the same binding.
			if (!isMonth)
			{
				slider = new Slider(binding)
				{
					AutoAdjustIncrement = false,
					Increment = 1,
					DecimalPlaces = -1
				};
			}
			else
			{
				slider = new MonthSlider(binding);
			}
			slider.HorizontalAlignment = HorizontalAlignment.Stretch;
			slider.FixedHeight = 22f;
			slider.AllowCustomization = false;
			cell.AddChild(slider);
			return cell;
		}
	}
}
