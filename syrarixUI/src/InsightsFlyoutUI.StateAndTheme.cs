/*
 * Weather summaries, a per-year cache of resolved weather frames, a small close-icon control, and
 * colour theming for the insights flyout. The summary helpers reduce hourly or daily records to
 * single values such as a month total, a dominant wind label, the wettest month or the longest dry
 * run. The frame cache compares its stored references against the global settings on every Get,
 * drops all cached years when any of them differs, and otherwise returns the memoised frame for
 * the clamped projection year. InsightsFlyoutState holds the controls to recolour; ApplyTheme
 * pushes current style colours onto them, OnColorChanged re-runs it only for four colour keys, and
 * Unsubscribe detaches the handler from StyleManager.ColorChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using syrarix.Data;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using SkiaSharp;
using Icon = syrarix.UI.Core.Icon;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;
using TextBlock = syrarix.UI.Controls.TextBlock;
using SKBitmap = SkiaSharp.SKBitmap;
using SKCanvas = SkiaSharp.SKCanvas;
using SKColor = SkiaSharp.SKColor;
using SKFont = SkiaSharp.SKFont;
using SKFontEdging = SkiaSharp.SKFontEdging;
using SKFontHinting = SkiaSharp.SKFontHinting;
using SKFontMetrics = SkiaSharp.SKFontMetrics;
using SKImage = SkiaSharp.SKImage;
using SKImageInfo = SkiaSharp.SKImageInfo;
using SKNativeObject = SkiaSharp.SKNativeObject;
using SKPaint = SkiaSharp.SKPaint;
using SKPoint = SkiaSharp.SKPoint;
using SKRect = SkiaSharp.SKRect;
using SKSurface = SkiaSharp.SKSurface;
using SKTypeface = SkiaSharp.SKTypeface;
using StackPanel = syrarix.UI.Core.StackPanel;
using UiIcon = syrarix.UI.Core.Icon;
using syrarix.UI.Core.Controls;
using syrarix.Data.Interfaces;

namespace syrarix.UI
{
    public static partial class InsightsFlyoutUI
    {
        /// <summary>
        /// Adds up the selector over hours whose Month is in the given list; an empty list yields
        /// 0, and repeated months count once, so passing 6, 7, 8 sums June to August.
        /// </summary>
        private static double SumMonths(IEnumerable<HourlyWeatherData> hours, Func<HourlyWeatherData, double> selector, params int[] months)
        {
            var monthSet = months.ToHashSet();
            return hours.Where(h => monthSet.Contains(h.Month)).Sum(selector);
        }

        /// <summary>
        /// Hours with wind speed below 0.5 are treated as calm and skipped. The most frequent
        /// compass label wins, and ties go to the label that comes first clockwise from N, so three
        /// E hours and three N hours give "N". If no hour qualifies, the result is "calm".
        /// </summary>
        private static string DominantDirection(IEnumerable<HourlyWeatherData> hours)
        {
            return hours
                .Where(h => ToNonNegativeDouble(h.WindSpeed) >= 0.5)
                .Select(h => DirectionLabel(h.WindDirection))
                .GroupBy(label => label)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => DirectionOrder(group.Key))
                .Select(group => group.Key)
                .FirstOrDefault() ?? "calm";
        }

        /// <summary>
        /// Sums precipitation per month number, with any value outside 1 to 12 counted as January.
        /// OrderByDescending is stable, so on a tie the month whose group appeared first wins.
        /// Empty input gives ("January", 0).
        /// </summary>
        private static (string Name, double Rain) GetWettestMonth(IEnumerable<DailyWeather> daily)
        {
            var top = daily
                .GroupBy(d => d.Date.Month >= 1 && d.Date.Month <= 12 ? d.Date.Month : 1)
                .Select(g => new { Month = g.Key, Total = g.Sum(d => d.Precipitation) })
                .OrderByDescending(g => g.Total)
                .FirstOrDefault();
            return (CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(top?.Month ?? 1), top?.Total ?? 0);
        }

        /// <summary>
        /// Days are walked in date order, and a day counts as dry when precipitation is at most
        /// 1.0. The longest unbroken dry run is kept, so precipitation of 0, 0.5, 3, 0, 0, 0 gives
        /// 3. Empty input gives 0.
        /// </summary>
        private static int GetLongestDrySpell(IEnumerable<DailyWeather> daily)
        {
            var longest = 0;
            var current = 0;
            foreach (var day in daily.OrderBy(d => d.Date))
            {
                if (day.Precipitation <= 1.0)
                {
                    current++;
                    longest = Math.Max(longest, current);
                }
                else current = 0;
            }

            return longest;
        }

        /// <summary>
        /// Normalises degrees into 0 to 360, including negatives, then rounds to the nearest
        /// 45-degree sector. The final modulo wraps 360 back to N, so 350 gives 7.78, which rounds
        /// to 8 and becomes index 0, "N". Likewise -30 becomes 330, rounds to 7 and gives "NW".
        /// Math.Round uses banker's rounding, so 22.5 degrees maps to N while 67.5 degrees maps to
        /// E.
        /// </summary>
        private static string DirectionLabel(double degrees)
        {
            string[] labels = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
            var index = (int)Math.Round(((degrees % 360 + 360) % 360) / 45.0) % labels.Length;
            return labels[index];
        }

        /// <summary>
        /// Clockwise rank from N, used as the tie-breaker in DominantDirection; any unknown label
        /// ranks 8, after every compass label.
        /// </summary>
        private static int DirectionOrder(string direction)
        {
            return direction switch
            {
                "N" => 0,
                "NE" => 1,
                "E" => 2,
                "SE" => 3,
                "S" => 4,
                "SW" => 5,
                "W" => 6,
                "NW" => 7,
                _ => 8
            };
        }

        /// <summary>
        /// Five ascending speed upper bounds; the infinite last entry makes every speed above 8
        /// fall into a final bin.
        /// </summary>
        private static readonly float[] WindRoseSpeedBinUpperBounds =
        [
            2.0f,
            4.0f,
            6.0f,
            8.0f,
            float.PositiveInfinity
        ];

        /// <summary>
        /// Pairs the daily and hourly arrays for one projection year.
        /// </summary>
        private readonly record struct InsightWeatherFrame(DailyWeather[] Daily, HourlyWeatherData[] Hourly);

        /// <summary>
        /// Memoises one frame per year until any source reference, the scenario data id or the
        /// selected scenario changes.
        /// </summary>
        private sealed class MicroclimateWeatherFrameCache
        {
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
            /// Starts at -1 with an empty frame dictionary; the Count &gt; 0 check in
            /// RefreshIfNeeded makes the first Get capture the inputs.
            /// </summary>
            private int _selectedScenarioIndex = -1;
            private Dictionary<int, InsightWeatherFrame> _frames = new Dictionary<int, InsightWeatherFrame>();

            /// <summary>
            /// A missing projection year defaults to 2025, and the year is rounded, then clamped to
            /// 2025 to 2075, so 2049.6 resolves as 2050. Each resolved frame is stored under its
            /// year, so a repeated year reuses the stored frame.
            /// </summary>
            public InsightWeatherFrame Get(IGlobalSettings globalSettings)
            {
                RefreshIfNeeded(globalSettings);
                var year = Math.Clamp((int)Math.Round(globalSettings.ProjectionYear?.CurrentValue ?? 2025), 2025, 2075);
                if (_frames.TryGetValue(year, out var frame))
                {
                    return frame;
                }

                frame = ResolveMicroclimateWeather(globalSettings, year);
                _frames[year] = frame;
                return frame;
            }

            /// <summary>
            /// A missing scenario setting defaults to 1 before clamping. Arrays are compared by
            /// reference, not content, so assigning a new array invalidates the cache but editing
            /// an existing array in place does not. The scenario id comparison ignores case.
            /// </summary>
            private void RefreshIfNeeded(IGlobalSettings globalSettings)
            {
                var selectedScenario = ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario?.CurrentValue ?? 1));
                if (ReferenceEquals(_currentDaily, globalSettings.WeatherData) &&
                    ReferenceEquals(_currentHourly, globalSettings.HourlyWeatherData) &&
                    ReferenceEquals(_baselineDaily, globalSettings.ProjectionBaselineData) &&
                    ReferenceEquals(_baselineHourly, globalSettings.ProjectionBaselineHourlyData) &&
                    ReferenceEquals(_projection2050Daily, globalSettings.Projection2050Data) &&
                    ReferenceEquals(_projection2050Hourly, globalSettings.Projection2050HourlyData) &&
                    ReferenceEquals(_projection2075Daily, globalSettings.Projection2075Data) &&
                    ReferenceEquals(_projection2075Hourly, globalSettings.Projection2075HourlyData) &&
                    string.Equals(_loadedScenarioId, globalSettings.ProjectionScenarioDataId, StringComparison.OrdinalIgnoreCase) &&
                    _selectedScenarioIndex == selectedScenario &&
                    _frames.Count > 0)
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
                _selectedScenarioIndex = selectedScenario;
                // A fresh dictionary discards every year resolved against the old inputs.
                _frames = new Dictionary<int, InsightWeatherFrame>(53);
            }
        }

        /// <summary>
        /// Draws one icon-font glyph centred in its bounds, coloured with the primary text colour.
        /// </summary>
        private sealed class WindowsCloseGlyph : syrarix.UI.Core.Control
        {
            private const float GlyphFontSize = 10f;
            private const string CloseGlyph = "\uE8BB";
            private readonly SKFont _font;
            private readonly SKPaint _paint;

            /// <summary>
            /// SkiaSharp can hand back a substitute typeface when the family is absent, so the
            /// family name is checked and null returned instead, letting the caller try the next
            /// font.
            /// </summary>
            private static SKTypeface FromFamilyNameOrNull(string familyName)
            {
                var typeface = SKTypeface.FromFamilyName(familyName);
                return typeface != null && string.Equals(typeface.FamilyName, familyName, StringComparison.OrdinalIgnoreCase) ? typeface : null;
            }

            public WindowsCloseGlyph()
            {
                var typeface = FromFamilyNameOrNull("Segoe Fluent Icons")
                               ?? FromFamilyNameOrNull("Segoe MDL2 Assets")
                               ?? SKTypeface.Default;
                _font = new SKFont(typeface, GlyphFontSize)
                {
                    Subpixel = true,
                    Hinting = SKFontHinting.Full,
                    Edging = SKFontEdging.Antialias
                };
                _paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            }

            public override void Measure(SizeF availableSize)
            {
                // Asks for at most 16 by 16 and shrinks to the available space; a hidden glyph
                // asks for nothing.
                DesiredSize = Visible ? new SizeF(Math.Min(availableSize.Width, 16), Math.Min(availableSize.Height, 16)) : SizeF.Empty;
            }

            public override void Arrange(RectangleF finalRect)
            {
                if (!Visible) return;
                Bounds = finalRect;
            }

            public override void Draw(SKCanvas canvas)
            {
                if (!Visible) return;

                _paint.Color = StyleManager.GetColor(ColorKey.TextPrimary);
                var width = _font.MeasureText(CloseGlyph);
                var metrics = _font.Metrics;
                var left = (Bounds.Width - width) * 0.5f;
                // Skia ascent is negative, so this centres the glyph box vertically; for a height
                // of 16, ascent of -9 and descent of 3, the baseline is (16 + 9 - 3) / 2 = 11,
                // which puts the box between 2 and 14.
                var baseline = (Bounds.Height - metrics.Ascent - metrics.Descent) * 0.5f;
                canvas.DrawText(CloseGlyph, left, baseline, _font, _paint);
                IsDirty = false;
            }

            /// <summary>
            /// The font and paint are created by this control, so it releases them before the base
            /// cleanup.
            /// </summary>
            public override void Dispose()
            {
                _font.Dispose();
                _paint.Dispose();
                base.Dispose();
            }
        }

        /// <summary>
        /// Bundles the sun and wind inclusion flags with a file-name suffix and the two chart kinds
        /// that go with them.
        /// </summary>
        private readonly record struct UtciExportScenario(
            bool IncludeSun,
            bool IncludeWind,
            string FileNameSuffix,
            SiteInfoChartKind TemperatureKind,
            SiteInfoChartKind StressKind);

        private sealed partial class InsightsFlyoutState
        {
            public bool includeDocumentationIds;
            public DeferredInsightsFlyoutPanel root;
            public List<Panel> themedPanels;
            public List<Label> mutedLabels;
            public List<TextBlock> mutedTextBlocks;
            public List<Icon> themedIcons;
            public List<WeatherRadial> weatherCharts;
            public List<YearlyHeatmap> heatmapCharts;
            public List<DegreeDaysChart> degreeDaysCharts;
            public List<WindRoseChart> windRoseCharts;
            public List<WorldMap> worldMaps;
            public StackPanel loadingDetailsCard;
            public IGlobalSettings globalSettings;
            public IAIService aiService;
            public BooleanBinding imperialUnits;
            public NumericalBinding groupBinding;

            /// <summary>
            /// Returns the id only when documentation ids are enabled, and null otherwise.
            /// </summary>
            internal string DocumentationId(string documentationId)
            {
                return includeDocumentationIds ? documentationId : null;
            }

            /// <summary>
            /// ApplyTheme walks every registration list, so each must be non-null first. Each
            /// colour is computed once and then applied to all matching controls. Charts are marked
            /// dirty so they repaint with the new colours. Heatmaps, degree-day charts and wind
            /// roses all share the heatmap label colour.
            /// </summary>
            internal void ApplyTheme()
            {
                root.BackgroundColor = StyleManager.GetColor(ColorKey.FlyoutBackground);

                var cardColor = CardColor();
                foreach (var panel in themedPanels)
                {
                    panel.BackgroundColor = cardColor;
                }

                var mutedText = MutedText();
                foreach (var label in mutedLabels)
                {
                    label.OverrideTextColor = mutedText;
                }

                foreach (var textBlock in mutedTextBlocks)
                {
                    textBlock.OverrideTextColor = mutedText;
                }

                var iconColor = StyleManager.GetColor(ColorKey.AccentCool);
                foreach (var icon in themedIcons)
                {
                    icon.TintColor = iconColor;
                }

                var chartLabelColor = ChartLabelColor();
                foreach (var chart in weatherCharts)
                {
                    chart.GridColor = chartLabelColor;
                    chart.MarkDirty();
                }

                var heatmapLabelColor = HeatmapLabelColor();
                foreach (var heatmap in heatmapCharts)
                {
                    heatmap.LabelColor = heatmapLabelColor;
                    heatmap.MarkDirty();
                }

                foreach (var degreeDays in degreeDaysCharts)
                {
                    degreeDays.LabelColor = heatmapLabelColor;
                    degreeDays.MarkDirty();
                }

                foreach (var windRose in windRoseCharts)
                {
                    windRose.LabelColor = heatmapLabelColor;
                    windRose.MarkDirty();
                }

                foreach (var worldMap in worldMaps)
                {
                    ApplyWorldMapTheme(worldMap);
                }

                root.MarkDirty();
            }

            /// <summary>
            /// Rebuilding the theme is skipped for colour keys the flyout does not use.
            /// </summary>
            internal void OnColorChanged(ColorKey changedKey)
            {
                if (IsInsightsThemeColor(changedKey))
                {
                    ApplyTheme();
                }
            }

            internal void Unsubscribe()
            {
                StyleManager.ColorChanged -= OnColorChanged;
            }
        }

        /// <summary>
        /// In dark mode, cards use the card background at alpha 210 of 255; in light mode, they use
        /// the flyout background lightened by 0.03.
        /// </summary>
        private static SKColor CardColor()
        {
            return StyleManager.CurrentTheme.IsDarkMode
                ? StyleManager.GetColor(ColorKey.CardBackground).WithAlpha(210)
                : StyleManager.CurrentTheme.Lighten(StyleManager.GetColor(ColorKey.FlyoutBackground), 0.03f);
        }

        private static SKColor MutedText()
        {
            return StyleManager.CurrentTheme.IsDarkMode
                ? new SKColor(180, 180, 180)
                : new SKColor(90, 90, 90);
        }

        /// <summary>
        /// Shared by heatmaps, degree-day charts and wind roses.
        /// </summary>
        private static SKColor HeatmapLabelColor()
        {
            return StyleManager.CurrentTheme.IsDarkMode
                ? new SKColor(160, 160, 160)
                : SKColors.Gray;
        }

        /// <summary>
        /// Used as the grid colour of the radial weather charts.
        /// </summary>
        private static SKColor ChartLabelColor()
        {
            return StyleManager.CurrentTheme.IsDarkMode
                ? new SKColor(180, 180, 180)
                : SKColors.Black;
        }

        /// <summary>
        /// Limits theme rebuilds to the flyout background, card background, cool accent and primary
        /// text keys.
        /// </summary>
        private static bool IsInsightsThemeColor(ColorKey key)
        {
            return key is ColorKey.FlyoutBackground or ColorKey.CardBackground or ColorKey.AccentCool or ColorKey.TextPrimary;
        }

        /// <summary>
        /// Chooses land, outline and pin-label colours by dark mode and marks the map for redraw.
        /// </summary>
        private static void ApplyWorldMapTheme(WorldMap worldMap)
        {
            var dark = StyleManager.CurrentTheme.IsDarkMode;
            worldMap.LandFillColor = dark
                ? new SKColor(70, 70, 70)
                : new SKColor(220, 220, 220);
            worldMap.OutlineColor = dark
                ? new SKColor(100, 100, 100)
                : new SKColor(160, 160, 160);
            worldMap.PinLabelColor = dark
                ? new SKColor(220, 220, 220)
                : SKColors.Black;
            worldMap.MarkDirty();
        }
    }
}
