/*
 * Provides nested helpers for the insights view. The first is a cache of weather frames keyed by
 * projection year, which it clears whenever the settings' weather arrays, the scenario data id or
 * the selected scenario index change. The rest is a panel of user-defined wind roses, laid out in
 * a one- or two-column grid that ends with an add slot. Each card pairs a chart with a month-range
 * slider and has an editable title and a close button that shows on hover. The panel saves its
 * ranges to `_rememberedCustomWindRoseRanges` and raises `WindRoseSettingsEdited`, and it rebuilds
 * its cards from `CustomWindRoseRanges` when `WindRoseSettingsRestored` fires.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace syrarix.UI
{
    public static partial class InsightsUI
    {
        private readonly partial record struct InsightWeatherFrame
        {
        }

        /// <summary>
        /// Computes one weather frame per year on first request and reuses it until any input held
        /// by the fields below is replaced.
        /// </summary>
        private sealed class MicroclimateWeatherFrameCache
        {
            /// <summary>
            /// Snapshots of the settings arrays from the last refresh, compared by reference.
            /// Assigning a new array instance clears the cache, while edits made inside the same
            /// array leave it alone.
            /// </summary>
            private DailyWeather[] _currentDaily;
            private HourlyWeatherData[] _currentHourly;
            private DailyWeather[] _baselineDaily;
            private HourlyWeatherData[] _baselineHourly;
            private DailyWeather[] _projection2050Daily;
            private HourlyWeatherData[] _projection2050Hourly;
            private DailyWeather[] _projection2075Daily;
            private HourlyWeatherData[] _projection2075Hourly;
            private string _loadedScenarioId;
            /// <summary>
            /// Starts at -1 so the first comparison with a clamped scenario index cannot match.
            /// </summary>
            private int _selectedScenarioIndex = -1;
            /// <summary>
            /// Frames keyed by clamped projection year. A refresh replaces the whole dictionary
            /// rather than clearing it.
            /// </summary>
            private Dictionary<int, InsightWeatherFrame> _frames = new Dictionary<int, InsightWeatherFrame>();

            /// <summary>
            /// Refreshes first so a stale frame is never returned for a year that was cached under
            /// older inputs.
            /// </summary>
            public InsightWeatherFrame Get(IGlobalSettings globalSettings)
            {
                RefreshIfNeeded(globalSettings);
                // Rounds and clamps the slider year into 2025..2075, using 2025 when no year
                // binding exists. For example, 2031.6 gives 2032 and 2100 gives 2075. Math.Round
                // rounds halves to even, so 2030.5 gives 2030.
                int year = Math.Clamp((int)Math.Round(globalSettings.ProjectionYear?.CurrentValue ?? 2025), 2025, 2075);
                if (_frames.TryGetValue(year, out InsightWeatherFrame frame)) return frame;

                // Built only on a cache miss, then stored under the clamped year so nearby slider
                // values that round to it share the frame.
                frame = ResolveMicroclimateWeather(globalSettings, year);
                _frames[year] = frame;
                return frame;
            }

            private void RefreshIfNeeded(IGlobalSettings globalSettings)
            {
                // Scenario index defaults to 1 when there is no binding and is clamped before it
                // is compared, so an out-of-range slider value maps to a valid scenario.
                int selectedScenarioIndex = ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario?.CurrentValue ?? 1));
                // All inputs must be identical to skip the refresh. The scenario id is compared
                // ignoring case. The `_frames.Count > 0` test forces the first call to record the
                // inputs.
                if (ReferenceEquals(_currentDaily, globalSettings.WeatherData)
                    && ReferenceEquals(_currentHourly, globalSettings.HourlyWeatherData)
                    && ReferenceEquals(_baselineDaily, globalSettings.ProjectionBaselineData)
                    && ReferenceEquals(_baselineHourly, globalSettings.ProjectionBaselineHourlyData)
                    && ReferenceEquals(_projection2050Daily, globalSettings.Projection2050Data)
                    && ReferenceEquals(_projection2050Hourly, globalSettings.Projection2050HourlyData)
                    && ReferenceEquals(_projection2075Daily, globalSettings.Projection2075Data)
                    && ReferenceEquals(_projection2075Hourly, globalSettings.Projection2075HourlyData)
                    && string.Equals(_loadedScenarioId, globalSettings.ProjectionScenarioDataId, StringComparison.OrdinalIgnoreCase)
                    && _selectedScenarioIndex == selectedScenarioIndex
                    && _frames.Count > 0)
                {
                    return;
                }

                _currentDaily = globalSettings.WeatherData;
                _currentHourly = globalSettings.HourlyWeatherData;
                _baselineDaily = globalSettings.ProjectionBaselineData;
                _baselineHourly = globalSettings.ProjectionBaselineHourlyData;
                _projection2050Daily = globalSettings.Projection2050Data;
                _projection2050Hourly = globalSettings.Projection2050HourlyData;
                _projection2075Daily = globalSettings.Projection2075Data;
                _projection2075Hourly = globalSettings.Projection2075HourlyData;
                _loadedScenarioId = globalSettings.ProjectionScenarioDataId;
                _selectedScenarioIndex = selectedScenarioIndex;
                // A fresh dictionary drops every frame computed from the old inputs.
                _frames = new Dictionary<int, InsightWeatherFrame>(53);
            }
        }

        /// <summary>
        /// Pairs a built control with a callback that refreshes it from a `DesignRainfallTable` and
        /// a flag.
        /// </summary>
        private sealed class DesignRainfallView
        {
            public Control Root { get; init; }
            public Action<DesignRainfallTable, bool> Update { get; init; }
        }

        private sealed class CustomWindRosePanel : Panel
        {
            /// <summary>
            /// Gap and minimum column width drive the grid. Two columns need at least 240 * 2 + 12
            /// = 492 pixels.
            /// </summary>
            private const float Gap = 12;
            private const float MinColumnWidth = 240;
            private readonly IGlobalSettings _settings;
            private readonly List<WindRoseChart> _themedCharts;
            private readonly List<CustomWindRoseCard> _editors = new List<CustomWindRoseCard>();
            private readonly WindRoseAddSlot _addSlot;
            /// <summary>
            /// True while `RestoreRanges` rebuilds the cards. It stops `UpdateRanges` from saving a
            /// half-built list and raising the edited event.
            /// </summary>
            private bool _restoring;

            public CustomWindRosePanel(IGlobalSettings settings, List<WindRoseChart> themedCharts)
            {
                _settings = settings;
                _themedCharts = themedCharts;
                HorizontalAlignment = HorizontalAlignment.Stretch;
                // The add slot is the first child, and every card is inserted before it, so it
                // always stays last in the grid.
                _addSlot = new WindRoseAddSlot(() => AddRange(new WindRoseMonthRange(1, 12, "")));
                AddChild(_addSlot);
                RestoreRanges();
                // Rebuilds the cards whenever saved wind rose settings are restored. The dispose
                // hook below detaches this handler and removes every card chart from the shared
                // themed list.
                WindRoseSettingsRestored += RestoreRanges;
                TrackDispose(() =>
                {
                    WindRoseSettingsRestored -= RestoreRanges;
                    foreach (CustomWindRoseCard editor in _editors) _themedCharts.Remove(editor.Chart);
                });
            }

            private void RestoreRanges()
            {
                _restoring = true;
                try
                {
                    // Iterates over a copy because `RemoveRange` removes items from `_editors`.
                    foreach (CustomWindRoseCard editor in _editors.ToArray()) RemoveRange(editor);
                    foreach (WindRoseMonthRange range in CustomWindRoseRanges) AddRange(range);
                }
                finally { _restoring = false; }
                // Called after the flag is cleared, because `UpdateRanges` skipped its refresh
                // during the rebuild.
                RefreshData();
                NeedsLayout?.Invoke();
            }

            private void AddRange(WindRoseMonthRange range)
            {
                string name = range.Name;
                // A blank name becomes the lowest unused "Custom N". For example, with cards named
                // "Custom 1" and "Custom 3", the new card gets "Custom 2".
                if (string.IsNullOrWhiteSpace(name))
                {
                    int number = 1;
                    while (_editors.Any(editor => editor.Name == $"Custom {number}")) number++;
                    name = $"Custom {number}";
                }
                var chart = InsightsUI.CreateWindRoseChart(_themedCharts, 1, 310);
                chart.UseImperialUnits = UseImperialUnits(_settings);
                chart.ShowPlotTitles = false;
                var slider = new MonthRangeSlider(MonthBinding(range.StartMonth), MonthBinding(range.EndMonth))
                {
                    FixedHeight = Settings.SliderHeight,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var editor = new CustomWindRoseCard(chart, slider, name);
                _editors.Add(editor);
                // Inserts just before the last child, the add slot.
                InsertChild(Children.Count - 1, editor);
                editor.RemoveRequested = () => RemoveRange(editor);
                editor.NameChanged = UpdateRanges;
                // Only `CurrentValue` changes save and redraw, so other binding property
                // notifications are ignored.
                PropertyChangedEventHandler changed = (_, e) =>
                {
                    if (e.PropertyName == nameof(NumericalBinding.CurrentValue)) UpdateRanges();
                };
                slider.StartBinding.PropertyChanged += changed;
                slider.EndBinding.PropertyChanged += changed;
                // Detaching the slider handlers is tied to the card's disposal, which
                // `RemoveRange` triggers.
                editor.TrackDispose(() =>
                {
                    slider.StartBinding.PropertyChanged -= changed;
                    slider.EndBinding.PropertyChanged -= changed;
                });
                UpdateRanges();
                NeedsLayout?.Invoke();
            }

            /// <summary>
            /// Order matters: the card leaves the list, the themed charts and the children before
            /// it is disposed. `UpdateRanges` then saves only the cards that remain.
            /// </summary>
            private void RemoveRange(CustomWindRoseCard editor)
            {
                _editors.Remove(editor);
                _themedCharts.Remove(editor.Chart);
                Children.Remove(editor);
                editor.SetParent(null);
                editor.Dispose();
                UpdateRanges();
                NeedsLayout?.Invoke();
            }

            public void RefreshData()
            {
                // Builds every plot first, using each card's position as the index. Each chart is
                // then handed its own plot together with the full set of plots.
                WindRosePlot[] plots = _editors.Select((editor, index) => BuildCustomWindRosePlot(_settings, editor.Range, index)).ToArray();
                for (int i = 0; i < _editors.Count; i++) _editors[i].Chart.SetData([plots[i]], plots);
                MarkDirty();
            }

            private void UpdateRanges()
            {
                if (_restoring) return;
                // Saves the ranges in card order before redrawing and raising
                // `WindRoseSettingsEdited`.
                _rememberedCustomWindRoseRanges = _editors.Select(editor => editor.Range).ToArray();
                RefreshData();
                WindRoseSettingsEdited?.Invoke();
            }

            /// <summary>
            /// Month binding restricted to whole months 1 through 12.
            /// </summary>
            private static NumericalBinding MonthBinding(int month) => new NumericalBinding
            {
                MinValue = 1,
                MaxValue = 12,
                MinAllowedValue = 1,
                MaxAllowedValue = 12,
                Increment = 1,
                CurrentValue = month,
            };

            /// <summary>
            /// For example, a width of 500 gives two columns and a width of 480 gives one.
            /// </summary>
            private static int Columns(float width) => width >= MinColumnWidth * 2 + Gap ? 2 : 1;

            public override void Measure(SizeF availableSize)
            {
                if (!Visible)
                {
                    DesiredSize = SizeF.Empty;
                    return;
                }

                // An unbounded width falls back to 520, which gives two columns of (520 - 12) / 2
                // = 254 pixels.
                float width = float.IsFinite(availableSize.Width) ? Math.Max(0, availableSize.Width) : 520;
                int columns = Columns(width);
                float itemWidth = Math.Max(0, (width - (columns - 1) * Gap) / columns);
                float itemHeight = 0;
                foreach (var editor in _editors)
                {
                    editor.Measure(new SizeF(itemWidth, float.PositiveInfinity));
                    // Each row takes the height of the tallest card, so all cells are the same
                    // size.
                    itemHeight = Math.Max(itemHeight, editor.DesiredSize.Height);
                }
                // With no cards, the add slot still gets a 360-pixel cell.
                if (_editors.Count == 0) itemHeight = 360;
                // The add slot adopts the size it is offered. `Arrange` later reads its height as
                // the row height.
                _addSlot.Measure(new SizeF(itemWidth, itemHeight));
                // Counts the add slot as a child. For example, 3 cards plus the slot in 2 columns
                // gives 2 rows, with a height of 2 * h + 12.
                int rows = (Children.Count + columns - 1) / columns;
                DesiredSize = new SizeF(width, rows * itemHeight + (rows - 1) * Gap);
            }

            public override void Arrange(RectangleF finalRect)
            {
                if (!Visible) return;
                Bounds = finalRect;
                int columns = Columns(finalRect.Width);
                float itemWidth = Math.Max(0, (finalRect.Width - (columns - 1) * Gap) / columns);
                float itemHeight = _addSlot.DesiredSize.Height;
                for (int i = 0; i < Children.Count; i++)
                    Children[i].Arrange(new RectangleF((i % columns) * (itemWidth + Gap), (i / columns) * (itemHeight + Gap), itemWidth, itemHeight));
                MarkDirty();
            }
        }

        private sealed class CustomWindRoseCard : Panel
        {
            private readonly StackPanel _content;
            private readonly Label _title;
            private readonly WindRoseCloseButton _close;
            public WindRoseChart Chart { get; }
            public MonthRangeSlider Slider { get; }
            public string Name { get; private set; }
            public Action NameChanged { get; set; }
            public Action RemoveRequested { get; set; }
            /// <summary>
            /// Slider values are rounded and clamped to 1..12 each time the range is read.
            /// </summary>
            public WindRoseMonthRange Range => new WindRoseMonthRange(
                Math.Clamp((int)Math.Round(Slider.StartBinding.CurrentValue), 1, 12),
                Math.Clamp((int)Math.Round(Slider.EndBinding.CurrentValue), 1, 12),
                Name);

            public CustomWindRoseCard(WindRoseChart chart, MonthRangeSlider slider, string name)
            {
                Chart = chart;
                Slider = slider;
                Name = name;
                _content = InsightsUI.CreateStackedContent([chart, slider]);
                _title = new Label(name)
                {
                    Font = LabelFont.Header,
                    Alignment = TextAlignment.Center,
                    IsEditable = true,
                    TooltipText = "Rename custom wind rose",
                };
                _title.EditingEnded += (_, _) =>
                {
                    // Blank input keeps the previous name, and other input is trimmed.
                    // `NameChanged` fires even when the name is unchanged.
                    if (!string.IsNullOrWhiteSpace(_title.Text)) Name = _title.Text.Trim();
                    _title.Text = Name;
                    NameChanged?.Invoke();
                };
                var removeIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Xmark_Circle.svg");
                removeIcon.FixedHeight = removeIcon.FixedWidth = 14;
                InsightsUI.ThemeWindRoseIcon(removeIcon);
                _close = new WindRoseCloseButton(removeIcon)
                {
                    FixedWidth = 22,
                    FixedHeight = 22,
                    Padding = new Padding(3),
                    OffColor = SKColors.Transparent,
                    TooltipText = "Remove custom wind rose",
                    TooltipAnchor = Anchor.TopLeft,
                };
                _close.Clicked.Subscribe(_ =>
                {
                    // Closes open popups before the card is removed.
                    _close.CloseActivePopups();
                    RemoveRequested?.Invoke();
                });
                AddChild(_content);
                AddChild(_title);
                AddChild(_close);
                WatchHover(this);
            }

            /// <summary>
            /// Recursively covers the card and every control present when it is built, so moving
            /// over any of them reveals the close button.
            /// </summary>
            private void WatchHover(Control control)
            {
                control.MouseEnter.Subscribe(_ => _close.Revealed = true);
                control.MouseLeave.Subscribe(_ => _close.Revealed = false);
                foreach (Control child in control.Children) WatchHover(child);
            }

            public override void Measure(SizeF availableSize)
            {
                // Resizes the slider before measuring the content, so the content measure sees the
                // new width.
                FitSliderToRose(availableSize.Width);
                _content.Measure(availableSize);
                // Leaves 24 pixels on each side so the centred title does not run under the
                // 22-pixel close button at the top right.
                _title.Measure(new SizeF(Math.Max(0, availableSize.Width - 48), 22));
                _close.Measure(new SizeF(22, 22));
                // The title and close button overlay the top of the content, so only the content
                // sets the card's size.
                DesiredSize = _content.DesiredSize;
            }

            public override void Arrange(RectangleF finalRect)
            {
                Bounds = finalRect;
                FitSliderToRose(finalRect.Width);
                _content.Arrange(new RectangleF(PointF.Empty, finalRect.Size));
                _title.Arrange(new RectangleF(24, 0, Math.Max(0, finalRect.Width - 48), 22));
                _close.Arrange(new RectangleF(Math.Max(0, finalRect.Width - 22), 0, 22, 22));
                MarkDirty();
            }

            private void FitSliderToRose(float width)
            {
                if (!float.IsFinite(width)) return;
                // Keeps the slider no wider than the rose drawn at this width. Unbounded widths
                // are skipped.
                Slider.FixedWidth = Math.Min(width, Chart.GetRoseDiameter(width));
            }
        }

        /// <summary>
        /// Stays hidden until `Revealed` is set. While hidden it neither draws nor takes hits, so
        /// clicks pass through it.
        /// </summary>
        private sealed class WindRoseCloseButton : Button
        {
            public WindRoseCloseButton(Icon icon) : base(icon, null) { }

            private bool _revealed;
            public bool Revealed
            {
                get => _revealed;
                set
                {
                    if (_revealed != value)
                    {
                        _revealed = value;
                        // Redraws only when the visibility actually changes.
                        MarkDirty();
                    }
                }
            }

            public override void Draw(SKCanvas canvas)
            {
                if (Revealed) base.Draw(canvas);
            }

            protected override Control HitTest(PointF point)
            {
                return Revealed ? base.HitTest(point) : null;
            }
        }

        private sealed class WindRoseAddSlot : Panel
        {
            private readonly Button _button;
            public WindRoseAddSlot(Action add)
            {
                var plusIcon = new Icon("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'><path d='M25 50H75M50 25V75' fill='none' stroke='black' stroke-width='5' stroke-linecap='round'/></svg>");
                InsightsUI.ThemeWindRoseIcon(plusIcon);
                _button = new Button(plusIcon, null)
                {
                    OffColor = SKColors.Transparent,
                    CornerRadius = 4,
                    Padding = new Padding(2),
                    TooltipText = "Add custom wind rose",
                    TooltipAnchor = Anchor.TopLeft,
                };
                _button.Clicked.Subscribe(_ => add());
                AddChild(_button);
            }
            /// <summary>
            /// Fills the whole cell it is offered, so `CustomWindRosePanel` can use its height as
            /// the row height.
            /// </summary>
            public override void Measure(SizeF availableSize)
            {
                _button.Measure(new SizeF(72, 72));
                DesiredSize = availableSize;
            }
            public override void Arrange(RectangleF finalRect)
            {
                Bounds = finalRect;
                // The button is at most 72 pixels and centred in the cell. For example, a 254x360
                // cell places it at (91, 144). A cell only 50 pixels wide shrinks it to 50.
                float size = Math.Min(72, Math.Min(finalRect.Width, finalRect.Height));
                _button.Arrange(new RectangleF((finalRect.Width - size) / 2, (finalRect.Height - size) / 2, size, size));
                MarkDirty();
            }
        }
    }
}
