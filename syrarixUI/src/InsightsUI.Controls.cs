/*
 * Builds the small control groups of the Insights tab and wires each one to caller-owned
 * NumericalBinding or BooleanBinding objects, which hold the shared state. Drop-downs and sliders
 * store indices or values in those bindings. Several builders also subscribe to PropertyChanged so
 * that a binding change updates the control, a chart or a persistence callback, and they register
 * TrackDispose callbacks to detach when the owning control goes away. Text blocks that will later
 * show computed results are created with placeholder text and handed back through out parameters
 * for the caller to fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Core;
using syrarix.Core.GIS;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using SkiaSharp;
using syrarix.UI.Controls;

namespace syrarix.UI;

/// <summary>Insights tab interface.</summary>
public static partial class InsightsUI
{
    /// <summary>
    /// Builds a labelled scenario row whose binding stores a scenario index as a double. The
    /// initial selection rounds that value and passes it through
    /// ClimateProjectionScenarios.ClampIndex, so 1.4 rounds to index 1. Unlike the design-rainfall
    /// drop-downs, this row reads the binding once here and does not subscribe to later binding
    /// changes.
    /// </summary>
    private static StackPanel CreateProjectionScenarioDropDown(NumericalBinding binding, bool includeDocumentationIds, out TextDropDown scenarioDropDown)
    {
        var row = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Horizontal,
            Spacing = 4f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DocumentationId = "insights.settings.scenario",
            ShowExtendedDocumentationTooltip = true,
        };
        row.AddChild(new Label("Scenario")
        {
            FixedWidth = InsightsControlLabelWidth,
            Font = LabelFont.Small,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The items provider copies ClimateProjectionScenarios.Labels into a new list on each
        // call, so the drop-down never holds the shared label collection itself.
        scenarioDropDown = new TextDropDown
        {
            ItemsProvider = () => new List<string>(ClimateProjectionScenarios.Labels),
            ItemTooltipProvider = ClimateProjectionScenarios.GetShortDescription,
            SelectedIndex = ClimateProjectionScenarios.ClampIndex((int)Math.Round(binding.CurrentValue)),
            FixedHeight = Settings.SliderHeight,
            TooltipText = "SSP1-2.6: strong climate action, warming close to 2 °C.\n"
                + "SSP2-4.5: middle of the road, moderate emissions.\n"
                + "SSP3-7.0: high emissions and stronger warming.\n"
                + "SSP5-8.5: fossil-fuelled growth, the highest warming here.",
            TooltipAnchor = Anchor.North,
            TooltipOffset = new System.Drawing.SizeF(0, -5)
        };
        // The selected index goes back through ClampIndex before it is stored, so the binding only
        // receives an index that ClampIndex accepts.
        scenarioDropDown.SelectionChanged += (_, idx) => binding.CurrentValue = ClimateProjectionScenarios.ClampIndex(idx);
        row.AddChild(scenarioDropDown);

        return row;
    }

    /// <summary>
    /// Creates the status line hidden, with a placeholder message in the warning colour. Showing it
    /// and changing its text is left to whoever holds the returned block.
    /// </summary>
    private static Controls.TextBlock CreateProjectionScenarioStatusText()
    {
        return new Controls.TextBlock("Preparing climate projection data...")
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Font = LabelFont.SmallBold,
            LineHeightMultiplier = 1.2f,
            IsSelectable = false,
            Color = ColorKey.Warning,
            Visible = false
        };
    }
    
    /// <summary>
    /// Builds the duration and return-period selectors and a local Update closure, and returns both
    /// in a DesignRainfallView. The two bindings hold indices into DisplayDurationsMinutes and
    /// ReturnPeriodsYears, not minutes or years. The caller runs Update with a rainfall table and a
    /// unit flag to rewrite the shared title label.
    /// </summary>
    private static DesignRainfallView CreateDesignRainfallView(NumericalBinding durationBinding, NumericalBinding returnPeriodBinding, Label title, bool includeDocumentationIds)
    {
        var durations = DesignRainfallAnalyzer.DisplayDurationsMinutes;
        var periods = DesignRainfallAnalyzer.ReturnPeriodsYears;
        // The label lists are built once and reused. Each provider below returns the same list
        // instance, so the drop-downs see positions that match the duration and period arrays
        // index for index.
        var durationLabels = durations.Select(FormatDurationLabel).ToList();
        var periodLabels = periods.Select(years => $"{years} yr").ToList();

        // Update normalises both bindings before it looks anything up. Writing the clamped index
        // back raises PropertyChanged, and the drop-down handlers use that to move their selection
        // to the corrected entry. For example, with five durations a binding value of 7.6 rounds
        // to 8, is clamped to 4, and is stored as 4.
        void Update(DesignRainfallTable rainfall, bool useImperial)
        {
            // Math.Clamp throws when its maximum is below its minimum, so these lines need both
            // arrays to be non-empty.
            int durationIndex = Math.Clamp((int)Math.Round(durationBinding.CurrentValue), 0, durations.Length - 1);
            int periodIndex = Math.Clamp((int)Math.Round(returnPeriodBinding.CurrentValue), 0, periods.Length - 1);
            durationBinding.CurrentValue = durationIndex;
            returnPeriodBinding.CurrentValue = periodIndex;

            // A null or empty table resets the title to the bare heading. The indices have still
            // been normalised above.
            if (rainfall is null || rainfall.IsEmpty)
            {
                title.Text = "Design rainfall";
                return;
            }

            int durationMinutes = durations[durationIndex];
            int returnPeriodYears = periods[periodIndex];
            // TryGetDepthMm returns false when the table has no value for this duration and period
            // pair. In that case the title also falls back to the bare heading.
            if (!rainfall.TryGetDepthMm(durationMinutes, returnPeriodYears, out double depthMm))
            {
                title.Text = "Design rainfall";
                return;
            }
            // The depth is kept in millimetres until FormatPrecipitation converts it according to
            // useImperial. With 60 minutes and a 10-year period, the title ends with the phrase
            // for 60 minutes followed by "every 10 years".
            title.Text =
                "Design rainfall: "
                + $"{FormatPrecipitation(depthMm, useImperial)} in "
                + $"{FormatDurationPhrase(durationMinutes)} every {returnPeriodYears} years";
        }

        var row = new EqualHeightResponsivePanel
        {
            MinChildWidth = 200,
            Spacing = 12f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Documentation ids are attached only when includeDocumentationIds is set. Otherwise null
        // is passed, and the row gets no id.
        row.AddChild(
            CreateDesignRainfallDropDown(
                "Duration",
                durationBinding,
                () => durationLabels,
                includeDocumentationIds ? "insights.stormwater.design-duration" : null,
                "Select the rainfall duration used for the design-storm lookup."));
        row.AddChild(
            CreateDesignRainfallDropDown(
                "Return",
                returnPeriodBinding,
                () => periodLabels,
                includeDocumentationIds ? "insights.stormwater.design-return-period" : null,
                "Select the return period used for the design-storm lookup."));

        // The view only exposes Update. The title keeps whatever text it had until the caller
        // first runs Update with a table.
        return new DesignRainfallView
        {
            Root = row,
            Update = Update,
        };
    }

    /// <summary>
    /// Builds a labelled drop-down that stays in step with its binding in both directions. User
    /// selections store the index in the binding, and any external change to the binding moves the
    /// selection. The item count is read again through itemsProvider on each sync. Math.Max(0,
    /// Count - 1) keeps the clamp range valid for an empty list, so an empty list selects 0 instead
    /// of making Math.Clamp throw.
    /// </summary>
    private static StackPanel CreateDesignRainfallDropDown(string label, NumericalBinding binding, Func<List<string>> itemsProvider, string? documentationId, string tooltip)
    {
        var row = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Horizontal,
            Spacing = 4f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DocumentationId = documentationId,
        };
        row.AddChild(new Label(label)
        {
            FixedWidth = InsightsControlLabelWidth,
            Font = LabelFont.Small,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var dropDown = new TextDropDown
        {
            ItemsProvider = itemsProvider,
            SelectedIndex = Math.Clamp((int)Math.Round(binding.CurrentValue), 0, Math.Max(0, itemsProvider().Count - 1)),
            FixedHeight = Settings.SliderHeight,
            TooltipText = tooltip,
            TooltipAnchor = Anchor.North,
            TooltipOffset = new System.Drawing.SizeF(0, -5f),
        };
        // The raw index is stored without clamping. Storing it raises PropertyChanged, and the
        // handler below maps the value back to the same index.
        dropDown.SelectionChanged += (_, idx) => binding.CurrentValue = idx;

        var handler = new System.ComponentModel.PropertyChangedEventHandler((_, e) =>
        {
            // The handler ignores notifications for other properties of the binding, so only value
            // changes resync the selection.
            if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                return;

            // External values are rounded and clamped before they are applied. With three items, a
            // binding value of 5 selects index 2.
            int index = Math.Clamp((int)Math.Round(binding.CurrentValue), 0, Math.Max(0, itemsProvider().Count - 1));
            dropDown.SelectedIndex = index;
        });
        binding.PropertyChanged += handler;
        // The binding comes from the caller and can outlive this row. Unsubscribing on dispose
        // stops a disposed drop-down from still receiving updates.
        row.TrackDispose(() => binding.PropertyChanged -= handler);

        row.AddChild(dropDown);
        return row;
    }

    /// <summary>
    /// Builds the comfort-window row: an hour-range slider bound to startHour and endHour, plus a
    /// result text block returned through comfortValue. The placeholder uses the same bold markers
    /// that the caller's text is expected to fill.
    /// </summary>
    private static ResponsivePanel CreateUtciComfortWindowControls(NumericalBinding startHour, NumericalBinding endHour, out Controls.TextBlock comfortValue, bool includeDocumentationIds)
    {
        var row = new EqualHeightResponsivePanel
        {
            MinChildWidth = 260,
            Spacing = 12f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var rangeControl = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Horizontal,
            Spacing = 4f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DocumentationId = includeDocumentationIds ? "insights.utci.comfort-window" : null,
        };
        rangeControl.AddChild(new Controls.TextBlock("Range")
        {
            FixedWidth = InsightsControlLabelWidth,
            Font = LabelFont.Small,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeightMultiplier = 1.0f,
        });
        // The lower and upper limits are fresh bindings fixed at 0 and 24 and shared with nothing.
        // Together with AllowCustomization being off, this keeps the selectable window within a
        // single day.
        var sliderRange = new SliderRange(
            startHour,
            endHour,
            new NumericalBinding { CurrentValue = 0, Unit = syrarix.Data.Unit.None },
            new NumericalBinding { CurrentValue = 24, Unit = syrarix.Data.Unit.None })
        {
            // An increment of 1 with no decimal places makes both handles move in whole hours.
            AllowCustomization = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            FixedHeight = Settings.SliderHeight,
            AutoAdjustIncrement = false,
            Increment = 1,
            DecimalPlaces = 0,
            DisplayUnit = new UnitBinding { Unit = syrarix.Data.Unit.None },
            TooltipText = "Select the daily hour window used to count days where every selected hour falls in the UTCI no-stress band.",
            TooltipAnchor = Anchor.North,
            TooltipOffset = new System.Drawing.SizeF(0, -5),
        };
        rangeControl.AddChild(sliderRange);

        comfortValue = new Controls.TextBlock("Comfortable: **--**")
        {
            Font = LabelFont.Small,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeightMultiplier = 1.0f,
        };

        // The result text is added before the slider, so it comes first in the responsive layout.
        row.AddChild(comfortValue);
        row.AddChild(rangeControl);
        return row;
    }

    /// <summary>
    /// Builds two equal-height text blocks for the coldest and hottest UTCI values and returns them
    /// with "--" placeholders for the caller to replace.
    /// </summary>
    private static ResponsivePanel CreateUtciExtremaSummary(out Controls.TextBlock coldestSummary, out Controls.TextBlock hottestSummary)
    {
        var row = new EqualHeightResponsivePanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinChildWidth = 260,
            Spacing = 12f,
        };

        coldestSummary = CreateUtciExtremaText("Coldest: **--**");
        hottestSummary = CreateUtciExtremaText("Hottest: **--**");

        row.AddChild(coldestSummary);
        row.AddChild(hottestSummary);
        return row;
    }

    private static Controls.TextBlock CreateUtciExtremaText(string text)
    {
        return new Controls.TextBlock(text)
        {
            Font = LabelFont.Small,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeightMultiplier = 1.0f,
        };
    }

    /// <summary>
    /// Builds a heading and two columns of four rows each, for cold stress and heat stress. The
    /// time text block of each row is returned through its own out parameter. Each column title is
    /// appended to mutedLabels, so the caller keeps them together with its other muted labels.
    /// </summary>
    private static StackPanel CreateUtciStressRepresentativeTable(
        List<Label> mutedLabels,
        out Controls.TextBlock extremeColdStressTimestamp,
        out Controls.TextBlock veryStrongColdStressTimestamp,
        out Controls.TextBlock strongColdStressTimestamp,
        out Controls.TextBlock moderateColdStressTimestamp,
        out Controls.TextBlock extremeHeatStressTimestamp,
        out Controls.TextBlock veryStrongHeatStressTimestamp,
        out Controls.TextBlock strongHeatStressTimestamp,
        out Controls.TextBlock moderateHeatStressTimestamp)
    {
        var section = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Vertical,
            Spacing = 7,
            Padding = new Padding(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        section.AddChild(new Label("Representative UTCI stress hours")
        {
            Font = LabelFont.Heading,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });

        var columns = new EqualHeightResponsivePanel
        {
            MinChildWidth = 320,
            Spacing = 14f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // Rows run from the most severe category to the least severe in both columns, so rows at
        // the same position line up across the two columns.
        StackPanel cold = CreateUtciStressRepresentativeColumn("Cold stress", mutedLabels);
        cold.AddChild(CreateUtciStressRepresentativeRow("Extreme cold", out extremeColdStressTimestamp));
        cold.AddChild(CreateUtciStressRepresentativeRow("Very strong cold", out veryStrongColdStressTimestamp));
        cold.AddChild(CreateUtciStressRepresentativeRow("Strong cold", out strongColdStressTimestamp));
        cold.AddChild(CreateUtciStressRepresentativeRow("Moderate cold", out moderateColdStressTimestamp));

        StackPanel heat = CreateUtciStressRepresentativeColumn("Heat stress", mutedLabels);
        heat.AddChild(CreateUtciStressRepresentativeRow("Extreme heat", out extremeHeatStressTimestamp));
        heat.AddChild(CreateUtciStressRepresentativeRow("Very strong heat", out veryStrongHeatStressTimestamp));
        heat.AddChild(CreateUtciStressRepresentativeRow("Strong heat", out strongHeatStressTimestamp));
        heat.AddChild(CreateUtciStressRepresentativeRow("Moderate heat", out moderateHeatStressTimestamp));

        columns.AddChild(cold);
        columns.AddChild(heat);
        section.AddChild(columns);
        return section;
    }

    /// <summary>
    /// Creates a column whose only child is a title in the muted text colour. The title is also
    /// recorded in mutedLabels, so the caller can reach it later.
    /// </summary>
    private static StackPanel CreateUtciStressRepresentativeColumn(string title, List<Label> mutedLabels)
    {
        var column = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Vertical,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var titleLabel = new Label(title)
        {
            Font = LabelFont.SmallBold,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            OverrideTextColor = MutedText(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        mutedLabels.Add(titleLabel);
        column.AddChild(titleLabel);

        return column;
    }

    /// <summary>
    /// Builds one table row: a fixed-width category label followed by a "--" text block that is
    /// assigned to the out parameter and is filled in later.
    /// </summary>
    private static StackPanel CreateUtciStressRepresentativeRow(
        string category,
        out Controls.TextBlock timestamp)
    {
        var row = CreateUtciStressRepresentativeRowPanel();
        row.AddChild(CreateUtciStressRepresentativeCellLabel(category, LabelFont.Small));
        timestamp = new Controls.TextBlock("--")
        {
            Font = LabelFont.Small,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeightMultiplier = 1.0f,
        };
        row.AddChild(timestamp);
        return row;
    }

    private static StackPanel CreateUtciStressRepresentativeRowPanel()
    {
        return new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    /// <summary>
    /// The fixed width of 156 makes the time text start at the same horizontal position in every
    /// row. Leaving textColor null keeps the label's default colour.
    /// </summary>
    private static Label CreateUtciStressRepresentativeCellLabel(string text, LabelFont font, SKColor? textColor = null)
    {
        return new Label(text)
        {
            FixedWidth = 156,
            Font = font,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            OverrideTextColor = textColor,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Builds a labelled balance-point slider that moves in whole degrees: increment 1, no
    /// decimals, unit shown as degrees. Its range comes from the binding passed in.
    /// </summary>
    private static StackPanel CreateDegreeDaySetpointSlider(string label, NumericalBinding binding, string documentationId)
    {
        var row = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Horizontal,
            Spacing = 6f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DocumentationId = documentationId,
        };
        row.AddChild(new Label(label)
        {
            FixedWidth = 142,
            Font = LabelFont.Small,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var slider = new Slider(binding)
        {
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            AutoAdjustIncrement = false,
            Increment = 1,
            DecimalPlaces = 0,
            DisplayUnit = new UnitBinding { Unit = syrarix.Data.Unit.Degree },
            TooltipText = "Adjust the balance-point temperature used to accumulate monthly degree days.",
            TooltipAnchor = Anchor.North,
            TooltipOffset = new System.Drawing.SizeF(0, -5),
        };
        row.AddChild(slider);
        return row;
    }

    /// <summary>
    /// Seeds the mode binding from the static _rememberedWeatherChartIsLinear and sets the chart
    /// without animation, so the first frame already shows the remembered mode. Because that field
    /// is static, a mode chosen here carries over to every toggle built afterwards.
    /// </summary>
    private static SegmentedToggle CreateWeatherChartModeToggle(WeatherRadial chart, string documentationId)
    {
        var modeBinding = new BooleanBinding { Active = _rememberedWeatherChartIsLinear };
        chart.SetLinearMode(modeBinding.Active, animate: false);

        var toggle = new SegmentedToggle
        {
            DocumentationId = documentationId,
            Binding = modeBinding,
            LeftContent = new Label("Radial")
            {
                Font = LabelFont.Small,
                IsEditable = false,
            },
            RightContent = new Label("Linear")
            {
                Font = LabelFont.Small,
                IsEditable = false,
            },
            FixedWidth = 200,
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // On each change, the new mode is written to the static field first and the chart then
        // switches with animation.
        var handler = new System.ComponentModel.PropertyChangedEventHandler((_, e) =>
        {
            if (e.PropertyName != nameof(BooleanBinding.Active))
                return;

            _rememberedWeatherChartIsLinear = modeBinding.Active;
            chart.SetLinearMode(modeBinding.Active, animate: true);
        });
        modeBinding.PropertyChanged += handler;
        // Unsubscribing on dispose releases the chart and binding captured by the handler.
        toggle.TrackDispose(() => modeBinding.PropertyChanged -= handler);

        return toggle;
    }

    /// <summary>
    /// Creates a wind rose chart with the given layout settings and adds it to windRoseCharts, so
    /// the caller can reach every chart built this way.
    /// </summary>
    private static WindRoseChart CreateWindRoseChart(List<WindRoseChart> windRoseCharts, int preferredColumns, float plotCellHeight)
    {
        var chart = new WindRoseChart
        {
            LabelColor = HeatmapLabelColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PreferredColumnCount = preferredColumns,
            PlotCellHeight = plotCellHeight,
            Padding = new Padding(0),
        };
        windRoseCharts.Add(chart);
        return chart;
    }

    /// <summary>
    /// Builds the wind rose card, in which a four-segment toggle drives a SwapPanel that shows the
    /// year, season, day or custom view. The mode is an index from 0 to 3, and initialMode is
    /// clamped into that range, so an initialMode of 5 opens the Custom view. When persistMode is
    /// supplied, every mode change is reported to it as a rounded int.
    /// </summary>
    private static StackPanel CreateWindRoseCard(List<Panel> themedPanels, WindRoseChart yearlyWindRose, WindRoseChart seasonalWindRoses, WindRoseChart dailyWindRoses, syrarix.UI.Core.Control customWindRoses, bool includeDocumentationIds, int initialMode = 0, Action<int>? persistMode = null)
    {
        var modeBinding = new NumericalBinding { CurrentValue = System.Math.Clamp(initialMode, 0, 3), MinValue = 0, MaxValue = 3, };
        if (persistMode is not null)
        {
            var handler = new System.ComponentModel.PropertyChangedEventHandler((_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                    persistMode((int)Math.Round(modeBinding.CurrentValue));
            });
            modeBinding.PropertyChanged += handler;
        }

        var modeToggle = new SegmentedToggle(
            modeBinding,
            new Label("Year") { Font = LabelFont.Caption, IsEditable = false },
            new Label("Season") { Font = LabelFont.Caption, IsEditable = false },
            new Label("Day") { Font = LabelFont.Caption, IsEditable = false },
            new Label("Custom") { Font = LabelFont.Caption, IsEditable = false })
        {
            FixedWidth = 360,
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            DocumentationId = includeDocumentationIds ? "insights.wind-rose.mode" : null,
        };
        // The content indices 0 to 3 below match the order of the toggle segments, so each segment
        // shows the control at the same position.
        var content = new SwapPanel(modeBinding, 0f, 4)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.AddPanelContent(0, yearlyWindRose);
        content.AddPanelContent(1, seasonalWindRoses);
        content.AddPanelContent(2, dailyWindRoses);
        content.AddPanelContent(3, customWindRoses);

        var controls = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Vertical,
            Spacing = 10f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        controls.AddChild(modeToggle);
        controls.AddChild(content);

        // A restore handler is attached only when persistMode is supplied.
        // WindRoseSettingsRestored is a static event, and the TrackDispose removal stops it from
        // keeping disposed cards alive.
        if (persistMode is not null)
        {
            WindRoseSettingsRestored += RestoreMode;
            controls.TrackDispose(() => WindRoseSettingsRestored -= RestoreMode);
        }

        // RestoreMode resets the card to the initialMode captured when the card was built, not to
        // the last value reported through persistMode.
        void RestoreMode()
        {
            modeBinding.CurrentValue = System.Math.Clamp(initialMode, modeBinding.MinValue, modeBinding.MaxValue);
        }

        return CreateThemedCard(
            themedPanels,
            includeDocumentationIds ? "insights.card.wind-rose" : null,
            "Wind rose",
            controls);
    }

    /// <summary>
    /// Builds the sun and wind switches side by side. Each one writes directly into the
    /// BooleanBinding it is given.
    /// </summary>
    private static ResponsivePanel CreateUtciScenarioControls(BooleanBinding sunBlocked, BooleanBinding windBlocked)
    {
        var controls = new ResponsivePanel
        {
            MinChildWidth = 260,
            Spacing = 12f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        controls.AddChild(CreateUtciScenarioSwitch("Sun", sunBlocked, "Exposed", "Shaded", "insights.utci.sun-mode"));
        controls.AddChild(CreateUtciScenarioSwitch("Wind", windBlocked, "Exposed", "Sheltered", "insights.utci.wind-mode"));
        return controls;
    }

    /// <summary>
    /// Builds a labelled two-option switch. The documentation id and its extended tooltip go on the
    /// toggle itself, not on the row.
    /// </summary>
    private static StackPanel CreateUtciScenarioSwitch(string label, BooleanBinding binding, string leftLabel, string rightLabel, string documentationId)
    {
        var row = new StackPanel
        {
            Orientation = syrarix.UI.Core.Orientation.Horizontal,
            Spacing = 4f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        row.AddChild(new Label(label)
        {
            FixedWidth = InsightsControlLabelWidth,
            Font = LabelFont.Small,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var toggle = new SegmentedToggle
        {
            Binding = binding,
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            LeftContent = new Label(leftLabel) { Font = LabelFont.Small, IsEditable = false },
            RightContent = new Label(rightLabel) { Font = LabelFont.Small, IsEditable = false },
            DocumentationId = documentationId,
            ShowExtendedDocumentationTooltip = true,
            TooltipAnchor = Anchor.North,
            TooltipOffset = new System.Drawing.SizeF(0, -5)
        };
        row.AddChild(toggle);

        return row;
    }

    /// <summary>
    /// Calls persist with the binding's value rounded to an int on every change, until owner is
    /// disposed. Math.Round rounds halves to the even number here, so 2.5 persists as 2 and 3.5 as
    /// 4.
    /// </summary>
    private static void RememberInt(NumericalBinding binding, Action<int> persist, syrarix.UI.Core.Control owner)
    {
        var handler = new System.ComponentModel.PropertyChangedEventHandler((_, e) =>
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                persist((int)Math.Round(binding.CurrentValue));
        });
        binding.PropertyChanged += handler;
        owner.TrackDispose(() => binding.PropertyChanged -= handler);
    }

    /// <summary>
    /// Works like RememberInt, but passes the binding's value to persist unrounded, so fractional
    /// values are kept.
    /// </summary>
    private static void RememberDouble(NumericalBinding binding, Action<double> persist, syrarix.UI.Core.Control owner)
    {
        var handler = new System.ComponentModel.PropertyChangedEventHandler((_, e) =>
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                persist(binding.CurrentValue);
        });
        binding.PropertyChanged += handler;
        owner.TrackDispose(() => binding.PropertyChanged -= handler);
    }
}
