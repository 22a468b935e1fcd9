/*
 * Builds the controls and card layouts for the insights flyout: the UTCI comfort-window, scenario
 * and stress-hour widgets, the degree-day setpoint slider, the wind-rose card, the insight-group
 * icon menu, and generic card and column shells. Most builders return a plain panel and hand back,
 * through out parameters, the text blocks the caller fills in later. Lists passed in by the caller
 * (muted labels, themed panels, themed icons, wind-rose charts) collect the controls each builder
 * creates so the caller can reach them afterwards. Caller-owned bindings link controls to state.
 * Only the group menu subscribes to binding changes, and it unsubscribes when its panel is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using SkiaSharp;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using static syrarix.UI.Core.StyleManager;

namespace syrarix.UI;

public static partial class InsightsFlyoutUI
{
    /// <summary>
    /// Returns an equal-height panel holding the comfort result text and a labelled hour-range
    /// slider. The slider edits the caller's startHour and endHour bindings directly. The comfort
    /// text starts as a placeholder, and the caller is expected to overwrite it through
    /// comfortValue. Because comfortValue is added before rangeColumn, the result text comes first
    /// in the panel's child order.
    /// </summary>
    private static ResponsivePanel CreateUtciComfortWindowControls(
        NumericalBinding startHour,
        NumericalBinding endHour,
        out TextBlock comfortValue,
        bool includeDocumentationIds)
    {
        var sliderPanel = new EqualHeightResponsivePanel
        {
            MinChildWidth = 260,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The documentation id is attached only when includeDocumentationIds is true; otherwise
        // the property stays null.
        var rangeColumn = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DocumentationId = includeDocumentationIds ? "insights.utci.comfort-window" : null
        };
        rangeColumn.AddChild(new TextBlock("Range")
        {
            FixedWidth = UtciScenarioLabelWidth,
            Font = LabelFont.Default,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Middle,
            LineHeightMultiplier = 1,
        });
        // The two extra bindings are created here, set to 0 and 24 in time units, and are not
        // shared with the caller. Only startHour and endHour are the caller's state.
        rangeColumn.AddChild(new SliderRange(
            startHour,
            endHour,
            new NumericalBinding
            {
                CurrentValue = 0,
                Unit = Unit.Time
            },
            new NumericalBinding
            {
                CurrentValue = 24,
                Unit = Unit.Time
            })
        {
            // With AutoAdjustIncrement off, Increment 1 and no decimal places, the range moves in
            // whole hours, for example 8 to 17.
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Middle,
            FixedHeight = Settings.SliderHeight,
            AutoAdjustIncrement = false,
            Increment = 1,
            DecimalPlaces = 0,
            DisplayUnit = new UnitBinding { Unit = Unit.Time },
            TooltipText = "Select the daily hour window used to count days where every selected hour falls in the UTCI no-stress band.",
            TooltipAnchor = Anchor.Left,
            TooltipOffset = new SizeF(0, -5)
        });
        // Only a placeholder until the caller computes a value. The caller keeps the reference
        // through the out parameter.
        comfortValue = new TextBlock("Comfortable: **--**")
        {
            Font = LabelFont.Default,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Middle,
            LineHeightMultiplier = 1,
        };
        sliderPanel.AddChild(comfortValue);
        sliderPanel.AddChild(rangeColumn);
        return sliderPanel;
    }

    /// <summary>
    /// Places two text blocks, coldest and hottest, side by side and returns both through out
    /// parameters so the caller can replace their "--" placeholders.
    /// </summary>
    private static ResponsivePanel CreateUtciExtremaSummary(
        out TextBlock coldestSummary,
        out TextBlock hottestSummary)
    {
        var panel = new EqualHeightResponsivePanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinChildWidth = 260,
            Spacing = 12
        };
        coldestSummary = CreateUtciExtremaText("Coldest: **--**");
        hottestSummary = CreateUtciExtremaText("Hottest: **--**");
        panel.AddChild(coldestSummary);
        panel.AddChild(hottestSummary);
        return panel;
    }

    /// <summary>
    /// Gives both extrema texts the same left-aligned, single-line-height style so the two columns
    /// match.
    /// </summary>
    private static TextBlock CreateUtciExtremaText(string text)
    {
        return new TextBlock(text)
        {
            Font = LabelFont.Default,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Middle,
            LineHeightMultiplier = 1,
        };
    }

    /// <summary>
    /// Builds a captioned table with a cold-stress column and a heat-stress column, each holding
    /// four category rows from extreme to moderate. The eight timestamp text blocks start as "--"
    /// and are returned through out parameters in that fixed order. Both column headers are added
    /// to mutedLabels by the column builder.
    /// </summary>
    private static StackPanel CreateUtciStressRepresentativeTable(
        List<Label> mutedLabels,
        out TextBlock extremeColdStressTimestamp,
        out TextBlock veryStrongColdStressTimestamp,
        out TextBlock strongColdStressTimestamp,
        out TextBlock moderateColdStressTimestamp,
        out TextBlock extremeHeatStressTimestamp,
        out TextBlock veryStrongHeatStressTimestamp,
        out TextBlock strongHeatStressTimestamp,
        out TextBlock moderateHeatStressTimestamp)
    {
        var container = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 7,
            Padding = new Padding(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        container.AddChild(new Label("Representative UTCI stress hours")
        {
            Font = LabelFont.Caption,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });

        // At a minimum child width of 320, the two columns share one row or stack, depending on
        // the available width.
        var panel = new EqualHeightResponsivePanel
        {
            MinChildWidth = 320,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The column must exist before its rows are appended, because each row is added to the
        // StackPanel returned here.
        var coldColumn = CreateUtciStressRepresentativeColumn("Cold stress", mutedLabels);
        coldColumn.AddChild(CreateUtciStressRepresentativeRow("Extreme cold", out extremeColdStressTimestamp));
        coldColumn.AddChild(CreateUtciStressRepresentativeRow("Very strong cold", out veryStrongColdStressTimestamp));
        coldColumn.AddChild(CreateUtciStressRepresentativeRow("Strong cold", out strongColdStressTimestamp));
        coldColumn.AddChild(CreateUtciStressRepresentativeRow("Moderate cold", out moderateColdStressTimestamp));
        var heatColumn = CreateUtciStressRepresentativeColumn("Heat stress", mutedLabels);
        heatColumn.AddChild(CreateUtciStressRepresentativeRow("Extreme heat", out extremeHeatStressTimestamp));
        heatColumn.AddChild(CreateUtciStressRepresentativeRow("Very strong heat", out veryStrongHeatStressTimestamp));
        heatColumn.AddChild(CreateUtciStressRepresentativeRow("Strong heat", out strongHeatStressTimestamp));
        heatColumn.AddChild(CreateUtciStressRepresentativeRow("Moderate heat", out moderateHeatStressTimestamp));
        panel.AddChild(coldColumn);
        panel.AddChild(heatColumn);
        container.AddChild(panel);
        return container;
    }

    /// <summary>
    /// Creates a vertical column whose header uses the muted text colour taken at creation time.
    /// The header is also registered in mutedLabels, so the caller holds a reference to every such
    /// header.
    /// </summary>
    private static StackPanel CreateUtciStressRepresentativeColumn(string title, List<Label> mutedLabels)
    {
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var header = new Label(title)
        {
            Font = LabelFont.SmallBold,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            OverrideTextColor = MutedText(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        mutedLabels.Add(header);
        column.AddChild(header);
        return column;
    }

    /// <summary>
    /// Builds one table row with a fixed-width category label followed by a stretching timestamp
    /// block. The block is returned through timestamp and reads "--" until the caller sets it.
    /// </summary>
    private static StackPanel CreateUtciStressRepresentativeRow(string category, out TextBlock timestamp)
    {
        var row = CreateUtciStressRepresentativeRowPanel();
        row.AddChild(CreateUtciStressRepresentativeCellLabel(category, LabelFont.Default));
        timestamp = new TextBlock("--")
        {
            Font = LabelFont.Default,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Middle,
            LineHeightMultiplier = 1,
        };
        row.AddChild(timestamp);
        return row;
    }

    /// <summary>
    /// Shared horizontal row container, so every stress row uses the same spacing.
    /// </summary>
    private static StackPanel CreateUtciStressRepresentativeRowPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Every category label has a fixed width of 156, so the timestamp blocks line up vertically
    /// across rows and across both columns. When textColor is null, OverrideTextColor stays null.
    /// </summary>
    private static Label CreateUtciStressRepresentativeCellLabel(
        string text,
        LabelFont font,
        SKColor? textColor = null)
    {
        return new Label(text)
        {
            FixedWidth = 156,
            Font = font,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            OverrideTextColor = textColor,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Middle
        };
    }

    /// <summary>
    /// Builds one labelled slider row that edits the caller's binding in whole temperature units.
    /// Unlike the UTCI builders, the documentationId is always applied as given, with no include
    /// flag. The label's fixed width of 142 keeps the sliders aligned when several rows are
    /// stacked.
    /// </summary>
    private static StackPanel CreateDegreeDaySetpointSlider(string label, NumericalBinding binding, string documentationId)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DocumentationId = documentationId
        };
        row.AddChild(new Label(label)
        {
            FixedWidth = 142,
            Font = LabelFont.Default,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Middle
        });
        var slider = new Slider(binding)
        {
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            AutoAdjustIncrement = false,
            Increment = 1,
            DecimalPlaces = 0,
            DisplayUnit = new UnitBinding { Unit = Unit.Temperature },
            TooltipText = "Adjust the balance-point temperature used to accumulate monthly degree days.",
            TooltipAnchor = Anchor.Left,
            TooltipOffset = new SizeF(0, -5)
        };
        row.AddChild(slider);
        return row;
    }

    /// <summary>
    /// Creates a wind-rose chart with the given column count and plot-cell height, and appends it
    /// to windRoseCharts so the caller holds every chart built this way.
    /// </summary>
    private static WindRoseChart CreateWindRoseChart(List<WindRoseChart> windRoseCharts, int preferredColumns, float plotCellHeight)
    {
        var chart = new WindRoseChart
        {
            LabelColor = HeatmapLabelColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PreferredColumnCount = preferredColumns,
            PlotCellHeight = plotCellHeight,
            Padding = new Padding(0)
        };
        windRoseCharts.Add(chart);
        return chart;
    }

    /// <summary>
    /// Combines the three prepared wind-rose charts behind a Year/Season/Day toggle. One local
    /// modeBinding, limited to 0 to 2, drives both the SegmentedToggle and the SwapPanel, so
    /// choosing a segment switches the visible chart. For example, picking "Season" sets the value
    /// to 1, and the swapper shows seasonalWindRoses. The mode starts at 0 (Year) and is not
    /// exposed to the caller.
    /// </summary>
    private static StackPanel CreateWindRoseCard(
        List<Panel> themedPanels,
        WindRoseChart yearlyWindRose,
        WindRoseChart seasonalWindRoses,
        WindRoseChart dailyWindRoses,
        bool includeDocumentationIds)
    {
        var modeBinding = new NumericalBinding { CurrentValue = 0, MinValue = 0, MaxValue = 2 };
        var modeToggle = new SegmentedToggle(modeBinding,
            new Label("Year")
            {
                Font = LabelFont.Bold,
                IsEditable = false
            },
            new Label("Season")
            {
                Font = LabelFont.Bold,
                IsEditable = false
            },
            new Label("Day")
            {
                Font = LabelFont.Bold,
                IsEditable = false
            })
        {
            FixedWidth = 300,
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            DocumentationId = includeDocumentationIds ? "insights.wind-rose.mode" : null
        };
        // The content indices 0, 1 and 2 must match the order of the toggle's labels. Reordering
        // either side would show the wrong chart for a segment.
        var windRoseSwapper = new SwapPanel(modeBinding, 0.0f, 3)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        windRoseSwapper.AddPanelContent(0, yearlyWindRose);
        windRoseSwapper.AddPanelContent(1, seasonalWindRoses);
        windRoseSwapper.AddPanelContent(2, dailyWindRoses);
        var controlsRow = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        controlsRow.AddChild(modeToggle);
        controlsRow.AddChild(windRoseSwapper);
        // The card is built through CreateThemedCard with themedPanels, and the documentation id
        // is dropped when includeDocumentationIds is false.
        return CreateThemedCard(themedPanels, includeDocumentationIds ? "insights.card.wind-rose" : null, "Wind rose", controlsRow);
    }

    /// <summary>
    /// Lays out two boolean toggles, sun (Exposed/Shaded) and wind (Exposed/Sheltered), bound to
    /// the caller's sunBlocked and windBlocked bindings. The documentation ids here are always
    /// passed, whatever the caller's documentation setting.
    /// </summary>
    private static ResponsivePanel CreateUtciScenarioControls(BooleanBinding sunBlocked, BooleanBinding windBlocked)
    {
        var panel = new ResponsivePanel
        {
            MinChildWidth = 260,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.AddChild(CreateUtciScenarioSwitch(
            "Sun",
            sunBlocked,
            "Exposed",
            "Shaded",
            "insights.utci.sun-mode"));
        panel.AddChild(CreateUtciScenarioSwitch(
            "Wind",
            windBlocked,
            "Exposed",
            "Sheltered",
            "insights.utci.wind-mode"));
        return panel;
    }

    /// <summary>
    /// Builds a row with a label of width UtciScenarioLabelWidth and a two-segment toggle bound to
    /// the given BooleanBinding. This shares the label width with the comfort-window "Range" label,
    /// so the three rows line up. leftLabel and rightLabel become the toggle's LeftContent and
    /// RightContent.
    /// </summary>
    private static StackPanel CreateUtciScenarioSwitch(
        string label,
        BooleanBinding binding,
        string leftLabel,
        string rightLabel,
        string documentationId)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        row.AddChild(new Label(label)
        {
            FixedWidth = UtciScenarioLabelWidth,
            Font = LabelFont.Default,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Middle
        });
        var toggle = new SegmentedToggle
        {
            Binding = binding,
            FixedHeight = Settings.SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            LeftContent = new Label(leftLabel) { Font = LabelFont.Default, IsEditable = false },
            RightContent = new Label(rightLabel) { Font = LabelFont.Default, IsEditable = false },
            DocumentationId = documentationId,
            ShowExtendedDocumentationTooltip = true,
            TooltipAnchor = Anchor.Left,
            TooltipOffset = new SizeF(0, -5)
        };
        row.AddChild(toggle);
        return row;
    }

    /// <summary>
    /// Builds a wrap panel of five icon toggle buttons, one per insight group, where the caller's
    /// binding holds the index of the selected group (0 is Start through 4 is Stormwater). Each
    /// icon is tinted with the primary icon colour and added to themedIcons. The highlight is
    /// recomputed from the binding whenever it changes, so the binding is the single source of the
    /// selection.
    /// </summary>
    private static Panel CreateInsightGroupMenu(
        NumericalBinding binding,
        List<Icon> themedIcons,
        bool includeDocumentationIds)
    {
        // Local helper that turns every group's documentation id into null when
        // includeDocumentationIds is false.
        string GroupDocumentationId(string id) => includeDocumentationIds ? id : null;

        var items = new[]
        {
            ("Start", "syrarix.UI.Core.Icons.Main_Start.svg", GroupDocumentationId("insights.group.start")),
            ("Sunlight", "syrarix.UI.Core.Icons.Main_Sun.svg", GroupDocumentationId("insights.group.sunlight")),
            ("Wind", "syrarix.UI.Core.Icons.Main_Wind.svg", GroupDocumentationId("insights.group.wind")),
            ("Microclimate", "syrarix.UI.Core.Icons.Main_Microclimate.svg", GroupDocumentationId("insights.group.microclimate")),
            ("Stormwater", "syrarix.UI.Core.Icons.Main_Stormwater.svg", GroupDocumentationId("insights.group.stormwater"))
        };
        var grid = new BalancedWrapPanel
        {
            Spacing = 10,
            RowSpacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var buttons = new List<Button>();

        for (int i = 0; i < items.Length; i++)
        {
            // Copies the loop variable so each click handler captures its own button index rather
            // than the shared loop counter.
            int index = i;
            var icon = Icon.FromEmbeddedResource(items[i].Item2);
            icon.TintColor = GetColor(ColorKey.IconPrimary);
            themedIcons.Add(icon);
            var button = new Button(
                icon,
                null)
            {
                FixedHeight = 28,
                FixedWidth = 28,
                Padding = new Padding(3),
                OffColor = SKColors.Transparent,
                IsToggle = true,
                TooltipText = items[i].Item1,
                TooltipAnchor = Anchor.Left,
                DocumentationId = items[i].Item3
            };
            // A click on another group writes the new index to the binding, and the
            // PropertyChanged handler then restyles all buttons. A click on the already-selected
            // group leaves the binding alone and restyles directly, so the selected button keeps
            // its highlight after the click.
            button.Clicked.Subscribe(_ =>
            {
                // The cast truncates, so a value such as 2.7 is treated as index 2.
                if ((int)binding.CurrentValue != index)
                {
                    binding.CurrentValue = index;
                }
                else
                {
                    UpdateGroupButtons();
                }
            });
            buttons.Add(button);
            grid.AddChild(button);
        }

        // Highlights only the button whose index equals the truncated binding value, using a
        // tertiary fill and a 2-pixel primary border. All other buttons are reset to transparent
        // with no border. A value outside 0 to 4 leaves every button unhighlighted.
        void UpdateGroupButtons()
        {
            int selected = (int)binding.CurrentValue;
            for (int i = 0; i < buttons.Count; i++)
            {
                bool isSelected = i == selected;
                buttons[i].OffColor = isSelected ? GetColor(ColorKey.Tertiary) : SKColors.Transparent;
                buttons[i].BorderColor = isSelected ? GetColor(ColorKey.Primary) : SKColors.Transparent;
                buttons[i].BorderWidth = isSelected ? 2 : 0;
            }
        }

        // Ignores changes to other binding properties. Only a change to CurrentValue triggers
        // restyling.
        PropertyChangedEventHandler changedHandler = (_, args) =>
        {
            if (args.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                UpdateGroupButtons();
            }
        };
        binding.PropertyChanged += changedHandler;
        // Removing the handler when the grid is disposed stops the binding from keeping the
        // disposed buttons alive and from updating them.
        grid.TrackDispose(() => binding.PropertyChanged -= changedHandler);
        // The initial call makes the buttons reflect the binding's current value before any change
        // event fires.
        UpdateGroupButtons();
        return grid;
    }

    /// <summary>
    /// Starts a titled group section. The title is upper-cased with the invariant culture, so the
    /// result does not depend on the user's locale. Cards are appended later, for example through
    /// AddCardsGrid.
    /// </summary>
    private static StackPanel CreateInsightGroup(string title)
    {
        var group = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(0, 8, 0, 0)
        };
        group.AddChild(new Label(title.ToUpperInvariant())
        {
            Font = LabelFont.Big,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        return group;
    }

    /// <summary>
    /// Wraps the given cards in an equal-height responsive panel (minimum child width 400) and
    /// appends it to the group. An empty cards array still adds an empty panel.
    /// </summary>
    private static void AddCardsGrid(StackPanel group, params Control[] cards)
    {
        var panel = new EqualHeightResponsivePanel
        {
            MinChildWidth = 400,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (var card in cards)
        {
            panel.AddChild(card);
        }
        group.AddChild(panel);
    }

    /// <summary>
    /// Builds a card with two responsive columns: a left-aligned "Summary" column for
    /// analysisContent and a centred column titled chartTitle for chartContent. The card styling is
    /// set inline here rather than through CreateThemedCard. The card is still added to
    /// themedPanels.
    /// </summary>
    private static StackPanel CreateSiteAnalysisCard(
        List<Panel> themedPanels,
        string documentationId,
        Control analysisContent,
        string chartTitle,
        Control chartContent)
    {
        var cardContent = new ResponsivePanel
        {
            MinChildWidth = 280,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        cardContent.AddChild(CreateHeaderedColumn(
            "Summary",
            TextAlignment.Left,
            analysisContent));
        cardContent.AddChild(CreateHeaderedColumn(
            chartTitle,
            TextAlignment.Center,
            chartContent));

        var card = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            Padding = new Padding(10),
            CornerRadius = 6,
            BackgroundColor = CardColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // A null, empty or whitespace-only documentationId leaves the card's DocumentationId
        // untouched.
        if (!string.IsNullOrWhiteSpace(documentationId))
        {
            card.DocumentationId = documentationId;
        }
        card.AddChild(cardContent);
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// Stacks a small centred title directly above the chart, with zero spacing, so the title sits
    /// flush against it.
    /// </summary>
    private static StackPanel CreateChartSection(string title, Control chart)
    {
        var section = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        section.AddChild(new Label(title)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Alignment = TextAlignment.Center,
            Font = LabelFont.Small,
            Padding = new Padding(15, 5),
            IsEditable = false
        });
        section.AddChild(chart);
        return section;
    }

    /// <summary>
    /// Shared by the site-analysis card. The alignment argument lets the summary title sit left
    /// while the chart title sits centred.
    /// </summary>
    private static StackPanel CreateHeaderedColumn(string title, TextAlignment alignment, Control body)
    {
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        column.AddChild(new Label(title)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Alignment = alignment,
            Font = LabelFont.Small,
            IsEditable = false
        });
        column.AddChild(body);
        return column;
    }

    /// <summary>
    /// Places two controls in a responsive two-column layout inside a themed card. Only a title
    /// exactly equal to "Summary" (ordinal, so case-sensitive) uses the overload with a small,
    /// left-aligned title. Every other title takes CreateThemedCard's default title styling.
    /// </summary>
    private static StackPanel CreateTwoColumnNotesCard(
        List<Panel> themedPanels,
        string documentationId,
        string title,
        Control left,
        Control right)
    {
        var content = new ResponsivePanel
        {
            MinChildWidth = 280,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.AddChild(left);
        content.AddChild(right);
        if (string.Equals(title, "Summary", StringComparison.Ordinal))
        {
            return CreateThemedCard(themedPanels, documentationId, title, LabelFont.Small, TextAlignment.Left, content);
        }

        return CreateThemedCard(themedPanels, documentationId, title, content);
    }

    /// <summary>
    /// Pairs a caption heading with its body in a vertical column, used as one side of a notes
    /// card.
    /// </summary>
    private static StackPanel CreateNoteColumn(string heading, Control body)
    {
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        column.AddChild(new Label(heading)
        {
            Font = LabelFont.Caption,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        column.AddChild(body);
        return column;
    }

    /// <summary>
    /// Stacks any number of controls vertically with 8-pixel spacing, in argument order. No
    /// children gives an empty stack.
    /// </summary>
    private static StackPanel CreateStackedContent(params Control[] children)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (var child in children)
        {
            stack.AddChild(child);
        }

        return stack;
    }

    /// <summary>
    /// Shorthand for a card with a bold, left-aligned title.
    /// </summary>
    private static StackPanel CreateCard(string title, params Control[] children)
    {
        return CreateCard(title, LabelFont.Bold, TextAlignment.Left, children);
    }

    /// <summary>
    /// The background comes from CardColor() at creation time, and the card is not added to any
    /// themed list. A later theme change therefore does not reach it through this builder.
    /// </summary>
    private static StackPanel CreateCard(
        string title,
        LabelFont titleFont,
        TextAlignment titleAlignment,
        params Control[] children)
    {
        var card = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            Padding = new Padding(10),
            CornerRadius = 6,
            BackgroundColor = CardColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        card.AddChild(new Label(title)
        {
            Font = titleFont,
            IsEditable = false,
            Alignment = titleAlignment,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        foreach (var child in children)
        {
            card.AddChild(child);
        }

        return card;
    }

    /// <summary>
    /// Creates a bold, left-aligned title label on its own, so the caller can keep a reference
    /// before passing it to the CreateCard overload that takes a Label.
    /// </summary>
    private static Label CreateCardTitleLabel(string title)
    {
        return new Label(title)
        {
            Font = LabelFont.Bold,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Same card styling as the string-title overload, but it uses the caller's label as given. The
    /// caller can therefore change the title text after the card is built.
    /// </summary>
    private static StackPanel CreateCard(Label titleLabel, params Control[] children)
    {
        var card = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            Padding = new Padding(10),
            CornerRadius = 6,
            BackgroundColor = CardColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        card.AddChild(titleLabel);
        foreach (var child in children)
        {
            card.AddChild(child);
        }

        return card;
    }
}
