/*
 * Builds the insights view's card, section and metric panels, and formats climate values stored in
 * metric units (Celsius, m/s, mm) as metric or imperial text. The card helpers are a chain of
 * overloads that end in one styled StackPanel. The themed variants append each card to a
 * caller-supplied list and set a documentation id only when one is given. Free-text site summaries
 * get regex-based unit conversion. UpdateMetrics and UpdateUtciComfortSummary compute yearly
 * aggregates and comfortable-day counts from the weather arrays and write them into TextBlocks
 * created earlier by CreateMetric or the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;

namespace syrarix.UI;

public static partial class InsightsUI
{
    /// <summary>
    /// Multiplying a speed in m/s by this gives mph, so 10 m/s becomes about 22.37 mph.
    /// </summary>
    private const double MetersPerSecondToMilesPerHour = 2.2369362920544;
    /// <summary>
    /// Multiplying a length in millimetres by this gives inches, so 25.4 mm becomes about 1.0 in.
    /// </summary>
    private const double MillimetersToInches = 0.0393700787;

    /// <summary>
    /// Builds one toggle button per entry in items, in array order. A button's position is the
    /// value written to binding.CurrentValue when it is clicked, so reordering items changes what
    /// each stored value means. Each tinted icon is also appended to themedIcons so the caller can
    /// reach it later.
    /// </summary>
    private static Panel CreateInsightGroupMenu(NumericalBinding binding, List<Icon> themedIcons, bool includeDocumentationIds)
    {
        (string Label, string IconResource, string? DocumentationId)[] items =
        [
            ("Start", "syrarix.UI.Core.Icons.Main_Start.svg", DocumentationIdFor("insights.group.start")),
            ("Sunlight", "syrarix.UI.Core.Icons.Main_Sun.svg", DocumentationIdFor("insights.group.sunlight")),
            ("Wind", "syrarix.UI.Core.Icons.Main_Wind.svg", DocumentationIdFor("insights.group.wind")),
            ("Microclimate", "syrarix.UI.Core.Icons.Main_Microclimate.svg", DocumentationIdFor("insights.group.microclimate")),
            ("Stormwater", "syrarix.UI.Core.Icons.Main_Stormwater.svg", DocumentationIdFor("insights.group.stormwater"))
        ];

        BalancedWrapPanel panel = new()
        {
            Spacing = 10f,
            RowSpacing = 6f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        List<Button> buttons = new();
        for (int index = 0; index < items.Length; index++)
        {
            // A for-loop variable is shared by all iterations, so without this copy every click
            // handler would read the final value (items.Length) instead of its own position.
            int capturedIndex = index;
            Icon icon = Icon.FromEmbeddedResource(items[index].IconResource);
            // The tint is read from StyleManager once, when the icon is created.
            icon.TintColor = StyleManager.GetColor(ColorKey.IconPrimary);
            themedIcons.Add(icon);

            Button button = new(icon)
            {
                FixedHeight = 28f,
                FixedWidth = 28f,
                Padding = new Padding(3f),
                OffColor = SkiaSharp.SKColors.Transparent,
                IsToggle = true,
                TooltipText = items[index].Label,
                TooltipAnchor = Anchor.Top,
                DocumentationId = items[index].DocumentationId
            };
            // The click only writes the binding. Button states are then set by Sync through the
            // PropertyChanged handler below, so only one button ends up on.
            button.Clicked.Subscribe(_ => binding.CurrentValue = capturedIndex);
            buttons.Add(button);
            panel.AddChild(button);
        }

        PropertyChangedEventHandler bindingChanged = (_, e) =>
        {
            // Other property changes on the binding are ignored, so they do not trigger a resync.
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                Sync();
            }
        };
        binding.PropertyChanged += bindingChanged;
        // The handler is detached when the panel is disposed, so a binding that outlives the panel
        // does not keep the buttons referenced or keep updating them.
        panel.TrackDispose(() => binding.PropertyChanged -= bindingChanged);
        // Runs once at build time so the initial selection matches the binding's current value
        // before any change event arrives.
        Sync();

        return panel;

        // When includeDocumentationIds is false this returns null, so no button gets a
        // documentation id.
        string? DocumentationIdFor(string id)
        {
            return includeDocumentationIds ? id : null;
        }

        // A button is on only when its index exactly equals CurrentValue. A value outside 0 to 4,
        // or one that is not a whole number, leaves every button off.
        void Sync()
        {
            for (int index = 0; index < buttons.Count; index++)
            {
                buttons[index].State = index == binding.CurrentValue;
            }
        }
    }

    /// <summary>
    /// The title is upper-cased with the invariant culture, so the result does not depend on the
    /// user's locale. The 8-unit top padding separates consecutive groups.
    /// </summary>
    private static StackPanel CreateInsightGroup(string title)
    {
        StackPanel group = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12f,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(0f, 8f, 0f, 0f)
        };
        group.AddChild(new Label(title.ToUpperInvariant())
        {
            Font = LabelFont.Bodysemibold,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });

        return group;
    }

    /// <summary>
    /// Cards are added to one grid in the order given, and the grid is then appended to the group
    /// after anything it already holds.
    /// </summary>
    private static void AddCardsGrid(StackPanel group, params Control[] cards)
    {
        EqualHeightResponsivePanel grid = new()
        {
            MinChildWidth = 400f,
            Spacing = 12f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (Control card in cards)
        {
            grid.AddChild(card);
        }

        group.AddChild(grid);
    }

    /// <summary>
    /// Builds a card with two headered columns: the analysis under a left-aligned "Summary" header
    /// and the chart under a centred header. The card is appended to themedPanels.
    /// </summary>
    private static StackPanel CreateSiteAnalysisCard(
        List<Panel> themedPanels,
        string documentationId,
        Control analysisContent,
        string chartTitle,
        Control chartContent)
    {
        ResponsivePanel body = new()
        {
            MinChildWidth = 280f,
            Spacing = 14f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        body.AddChild(CreateHeaderedColumn("Summary", TextAlignment.Left, analysisContent));
        body.AddChild(CreateHeaderedColumn(chartTitle, TextAlignment.Center, chartContent));

        StackPanel card = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 8f,
            Padding = new Padding(10f),
            CornerRadius = 6f,
            BackgroundColor = CardColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // A null, empty or whitespace documentationId leaves the card's DocumentationId unset. The
        // themed card overloads and CreateMetric follow the same rule.
        if (!string.IsNullOrWhiteSpace(documentationId))
        {
            card.DocumentationId = documentationId;
        }
        card.AddChild(body);
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// Spacing is zero, so the only gap between the centred title and the chart comes from the
    /// label's 15 by 5 padding.
    /// </summary>
    private static StackPanel CreateChartSection(string title, Control chart)
    {
        StackPanel section = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 0f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        section.AddChild(new Label(title)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Alignment = TextAlignment.Center,
            Font = LabelFont.Smallsemibold,
            Padding = new Padding(15f, 5f),
            IsEditable = false
        });
        section.AddChild(chart);

        return section;
    }

    private static StackPanel CreateHeaderedColumn(string title, TextAlignment alignment, Control body)
    {
        StackPanel column = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 6f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        column.AddChild(new Label(title)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Alignment = alignment,
            Font = LabelFont.Smallsemibold,
            IsEditable = false
        });
        column.AddChild(body);
        return column;
    }

    /// <summary>
    /// Places the two controls side by side in a responsive body and wraps them in a themed card.
    /// </summary>
    private static StackPanel CreateTwoColumnNotesCard(List<Panel> themedPanels, string documentationId, string title, Control left, Control right)
    {
        ResponsivePanel body = new()
        {
            MinChildWidth = 280f,
            Spacing = 14f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        body.AddChild(left);
        body.AddChild(right);

        // Only a title exactly equal to "Summary" (ordinal, case-sensitive) gets the smaller
        // semibold left-aligned header. Any other title, including "summary", uses the default
        // Bodybold header through the overload that takes a documentation id.
        return string.Equals(title, "Summary", StringComparison.Ordinal)
            ? CreateThemedCard(themedPanels, documentationId, title, LabelFont.Smallsemibold, TextAlignment.Left, body)
            : CreateThemedCard(themedPanels, documentationId, title, body);
    }

    /// <summary>
    /// The heading uses Heading2, which is larger than the card titles, and sits 5 units above the
    /// body.
    /// </summary>
    private static StackPanel CreateNoteColumn(string heading, Control body)
    {
        StackPanel column = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 5f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        column.AddChild(new Label(heading)
        {
            Font = LabelFont.Heading2,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        column.AddChild(body);

        return column;
    }

    /// <summary>
    /// Children are stacked vertically in the order given, 8 units apart.
    /// </summary>
    private static StackPanel CreateStackedContent(params Control[] children)
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 8f,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (Control child in children)
        {
            panel.AddChild(child);
        }

        return panel;
    }

    /// <summary>
    /// Default card title style: Bodybold, left-aligned.
    /// </summary>
    private static StackPanel CreateCard(string title, params Control[] children)
    {
        return CreateCard(title, LabelFont.Bodybold, TextAlignment.Left, children);
    }

    /// <summary>
    /// Every card built by the CreateCard overloads and the themed overloads goes through this
    /// method or the Label overload below. The CardColor() background is read at creation time. The
    /// title label is always the first child, followed by the children in order.
    /// </summary>
    private static StackPanel CreateCard(string title, LabelFont titleFont, TextAlignment titleAlignment, params Control[] children)
    {
        StackPanel card = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 8f,
            Padding = new Padding(10f),
            CornerRadius = 6f,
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
        foreach (Control child in children)
        {
            card.AddChild(child);
        }

        return card;
    }

    /// <summary>
    /// Gives the same style as the default CreateCard title, so a caller can create the label
    /// first, keep a reference to it, and pass it to CreateCard(Label, ...).
    /// </summary>
    private static Label CreateCardTitleLabel(string title)
    {
        return new Label(title)
        {
            Font = LabelFont.Bodybold,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Same layout as the string-titled overload, but uses a label the caller already holds instead
    /// of creating one.
    /// </summary>
    private static StackPanel CreateCard(Label titleLabel, params Control[] children)
    {
        StackPanel card = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 8f,
            Padding = new Padding(10f),
            CornerRadius = 6f,
            BackgroundColor = CardColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        card.AddChild(titleLabel);
        foreach (Control child in children)
        {
            card.AddChild(child);
        }

        return card;
    }

    /// <summary>
    /// Builds a default-styled card, sets its documentation id when one is given, and appends the
    /// card to themedPanels.
    /// </summary>
    private static StackPanel CreateThemedCard(List<Panel> themedPanels, string documentationId, string title, params Control[] children)
    {
        StackPanel card = CreateCard(title, children);
        if (!string.IsNullOrWhiteSpace(documentationId))
        {
            card.DocumentationId = documentationId;
        }
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// Builds a default-styled card with no documentation id and appends it to themedPanels.
    /// </summary>
    private static StackPanel CreateThemedCard(List<Panel> themedPanels, string title, params Control[] children)
    {
        StackPanel card = CreateCard(title, children);
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// Same as the string-titled themed overload, but with a label the caller already holds.
    /// </summary>
    private static StackPanel CreateThemedCard(List<Panel> themedPanels, string documentationId, Label titleLabel, params Control[] children)
    {
        StackPanel card = CreateCard(titleLabel, children);
        if (!string.IsNullOrWhiteSpace(documentationId))
        {
            card.DocumentationId = documentationId;
        }
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// Themed card with a caller-chosen title font and alignment, such as the "Summary" style used
    /// by CreateTwoColumnNotesCard.
    /// </summary>
    private static StackPanel CreateThemedCard(List<Panel> themedPanels, string documentationId, string title, LabelFont titleFont, TextAlignment titleAlignment, params Control[] children)
    {
        StackPanel card = CreateCard(title, titleFont, titleAlignment, children);
        if (!string.IsNullOrWhiteSpace(documentationId))
        {
            card.DocumentationId = documentationId;
        }
        themedPanels.Add(card);
        return card;
    }

    /// <summary>
    /// The value TextBlock starts as "--" and is handed back through valueLabel so UpdateMetrics
    /// can write into it later. The tile goes into themedPanels and its caption into mutedLabels,
    /// which tells the caller which controls carry the muted text colour.
    /// </summary>
    private static StackPanel CreateMetric(string label, out TextBlock valueLabel, List<Panel> themedPanels, List<Label> mutedLabels, string documentationId)
    {
        valueLabel = new TextBlock("--")
        {
            Font = LabelFont.Bodybold,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            LineHeightMultiplier = 1.15f
        };

        StackPanel metric = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 2f,
            Padding = new Padding(9f),
            CornerRadius = 6f,
            BackgroundColor = CardColor(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        if (!string.IsNullOrWhiteSpace(documentationId))
        {
            metric.DocumentationId = documentationId;
        }
        themedPanels.Add(metric);
        Label metricLabel = new(label)
        {
            Font = LabelFont.Smallbold,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            OverrideTextColor = MutedText(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        mutedLabels.Add(metricLabel);
        metric.AddChild(metricLabel);
        metric.AddChild(valueLabel);
        return metric;
    }

    /// <summary>
    /// The chart titles below only switch the unit suffix. The values themselves are converted
    /// elsewhere.
    /// </summary>
    private static string GetWindVelocityTitle(bool useImperial)
    {
        return $"Wind velocity ({(useImperial ? "mph" : "m/s")})";
    }

    private static string GetUtciTemperatureTitle(bool useImperial)
    {
        return $"UTCI ({(useImperial ? "°F" : "°C")})";
    }

    private static string GetPrecipitationTitle(bool useImperial)
    {
        return $"Precipitation ({(useImperial ? "in" : "mm")})";
    }

    private static string GetPrecipitationChangeTitle(bool useImperial)
    {
        return $"Precipitation change vs present ({(useImperial ? "in" : "mm")})";
    }

    /// <summary>
    /// Always one decimal place, with a space before the unit. For example, 20 °C in imperial mode
    /// gives "68.0 °F".
    /// </summary>
    private static string FormatTemperature(double celsius, bool useImperial)
    {
        return useImperial
            ? $"{CelsiusToFahrenheit(celsius):0.0} °F"
            : $"{celsius:0.0} °C";
    }

    /// <summary>
    /// One decimal place in both systems. For example, 5 m/s gives "5.0 m/s", or about "11.2 mph"
    /// in imperial mode.
    /// </summary>
    private static string FormatWindSpeed(double metersPerSecond, bool useImperial)
    {
        return useImperial
            ? $"{metersPerSecond * MetersPerSecondToMilesPerHour:0.0} mph"
            : $"{metersPerSecond:0.0} m/s";
    }

    /// <summary>
    /// Metric values are rounded to whole millimetres. Imperial values keep two decimals, so 100 mm
    /// gives "3.94 in".
    /// </summary>
    private static string FormatPrecipitation(double millimeters, bool useImperial)
    {
        return useImperial
            ? $"{millimeters * MillimetersToInches:0.00} in"
            : $"{millimeters:0} mm";
    }

    /// <summary>
    /// From 60 minutes up, the value is whole hours with the remainder dropped: 90 gives "1 h" and
    /// 45 gives "45 min".
    /// </summary>
    private static string FormatDurationLabel(int durationMinutes)
    {
        return durationMinutes >= 60
            ? $"{durationMinutes / 60} h"
            : $"{durationMinutes} min";
    }

    /// <summary>
    /// Singular forms are used only for exactly 1 minute or 1 hour. Hours are truncated, so 150
    /// gives "2 hours".
    /// </summary>
    private static string FormatDurationPhrase(int durationMinutes)
    {
        if (durationMinutes < 60)
        {
            return durationMinutes == 1 ? "1 minute" : $"{durationMinutes} minutes";
        }

        int hours = durationMinutes / 60;
        return hours == 1 ? "1 hour" : $"{hours} hours";
    }

    private static double CelsiusToFahrenheit(double celsius)
    {
        // For example, 25 °C gives 25 * 9 / 5 + 32 = 77 °F.
        return celsius * 9.0 / 5.0 + 32.0;
    }

    private static double FahrenheitToCelsius(double fahrenheit)
    {
        // For example, 50 °F gives (50 - 32) * 5 / 9 = 10 °C.
        return (fahrenheit - 32.0) * 5.0 / 9.0;
    }

    /// <summary>
    /// The "0.#" format drops a trailing zero and there is no space before the unit, so 20.0 °C
    /// gives "20°C" and 21.36 °C gives "21.4°C".
    /// </summary>
    private static string FormatCompactTemperature(double celsius, bool useImperial)
    {
        return useImperial
            ? $"{CelsiusToFahrenheit(celsius):0.#}°F"
            : $"{celsius:0.#}°C";
    }

    /// <summary>
    /// Both ends are converted separately, and the unit appears once, attached to the maximum. For
    /// example, -5 and 30 °C give "-5", a thin space, an en dash, a thin space, then "30°C".
    /// </summary>
    private static string FormatCompactTemperatureRange(double minCelsius, double maxCelsius, bool useImperial)
    {
        const char thinSpace = '\u2009';
        const string enDash = "–";
        string unit = useImperial ? "°F" : "°C";
        double min = useImperial ? CelsiusToFahrenheit(minCelsius) : minCelsius;
        double max = useImperial ? CelsiusToFahrenheit(maxCelsius) : maxCelsius;
        return $"{min:0.#}{thinSpace}{enDash}{thinSpace}{max:0.#}{unit}";
    }

    private static string FormatCompactWindSpeed(double metersPerSecond, bool useImperial)
    {
        return useImperial
            ? $"{metersPerSecond * MetersPerSecondToMilesPerHour:0.#} mph"
            : $"{metersPerSecond:0.#} m/s";
    }

    /// <summary>
    /// Same layout as the temperature range, except that a normal space separates the maximum from
    /// the unit.
    /// </summary>
    private static string FormatCompactWindSpeedRange(double minMetersPerSecond, double maxMetersPerSecond, bool useImperial)
    {
        const char thinSpace = '\u2009';
        const string enDash = "–";
        string unit = useImperial ? "mph" : "m/s";
        double min = useImperial ? minMetersPerSecond * MetersPerSecondToMilesPerHour : minMetersPerSecond;
        double max = useImperial ? maxMetersPerSecond * MetersPerSecondToMilesPerHour : maxMetersPerSecond;
        return $"{min:0.#}{thinSpace}{enDash}{thinSpace}{max:0.#} {unit}";
    }

    /// <summary>
    /// The "Summary:" label is removed before units are converted, so the conversion patterns never
    /// see the label.
    /// </summary>
    private static string FormatSiteSummary(string? summary, bool useImperial)
    {
        string text = StripLeadingSummaryLabel(summary);
        return useImperial
            ? ConvertSummaryUnitsToImperial(text)
            : text;
    }

    /// <summary>
    /// Null or blank input gives an empty string. Otherwise the text is trimmed, and a leading
    /// "Summary" followed by a colon is removed, case-insensitively, even when wrapped in ** bold
    /// markers. For example, "**Summary**: Warm" gives "Warm". A "Summary" with no colon is left in
    /// place.
    /// </summary>
    private static string StripLeadingSummaryLabel(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return System.Text.RegularExpressions.Regex.Replace(
            text.Trim(),
            @"^\s*(?:\*\*)?\s*Summary\s*(?:\*\*)?\s*:\s*",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The replacements run in order: Celsius, then m/s, then mm. Each output unit (°F, mph, in)
    /// differs from the patterns that follow, so no value is converted twice. A comma decimal such
    /// as "12,5 mm" is matched as one number, and so is a thousands comma such as "1,200.5 mm".
    /// </summary>
    private static string ConvertSummaryUnitsToImperial(string text)
    {
        // Requires a degree sign before the C, with optional spaces around it, and a word boundary
        // after it. For example, "25 °C" becomes "77 °F".
        string converted = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(?<value>-?\d+(?:[.,]\d+)?)\s*°\s*C\b",
            match => FormatConvertedNumber(match, CelsiusToFahrenheit, " °F", "0.#"),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // The word boundary after "m/s" stops a longer word from matching. For example, "5 m/s"
        // becomes "11.2 mph".
        converted = System.Text.RegularExpressions.Regex.Replace(
            converted,
            @"(?<value>-?\d+(?:[.,]\d+)?)\s*m/s\b",
            match => FormatConvertedNumber(match, value => value * MetersPerSecondToMilesPerHour, " mph", "0.#"),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // At each position the thousands-grouped alternative is tried first, so "1,200.5 mm" is
        // read whole and becomes "47.26 in". "250 mm" becomes "9.84 in".
        return System.Text.RegularExpressions.Regex.Replace(
            converted,
            @"(?<value>-?\d{1,3}(?:,\d{3})+(?:\.\d+)?|-?\d+(?:[.,]\d+)?)\s*mm\b",
            match => FormatConvertedNumber(match, value => value * MillimetersToInches, " in", "0.##"),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    private static string FormatConvertedNumber(
        System.Text.RegularExpressions.Match match,
        Func<double, double> convert,
        string unit,
        string format)
    {
        // Thousands commas such as "1,200" are dropped and any other comma decimal is normalised
        // to a dot before parsing with the invariant culture, and the result is then printed in
        // the current culture. If parsing fails, the original text is kept unchanged.
        string rawValue = match.Groups["value"].Value;
        // Only a value whose first digit is 1 to 9 and whose later groups have exactly three
        // digits counts as grouped. So "12,500" reads as 12500, while "0,500" and "12,5" become
        // 0.5 and 12.5.
        rawValue = System.Text.RegularExpressions.Regex.IsMatch(rawValue, @"^-?[1-9]\d{0,2}(?:,\d{3})+(?:\.\d+)?$") ? rawValue.Replace(",", string.Empty) : rawValue.Replace(',', '.');
        if (!double.TryParse(rawValue, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return match.Value;
        }

        return $"{convert(value).ToString(format, CultureInfo.CurrentCulture)}{unit}";
    }

    /// <summary>
    /// Fills the four yearly metric tiles from the stored daily and hourly weather. Values are
    /// passed in metric and converted by the compact formatters.
    /// </summary>
    private static void UpdateMetrics(
        IGlobalSettings globalSettings,
        TextBlock tempValue,
        TextBlock windValue,
        TextBlock rainValue,
        TextBlock humidityValue,
        bool useImperial)
    {
        DailyWeather[] daily = globalSettings.WeatherData;
        // When there is no daily data, all four tiles show "--", including humidity, even if
        // hourly data exists.
        if (daily == null || daily.Length == 0)
        {
            tempValue.Text = "--";
            windValue.Text = "--";
            rainValue.Text = "--";
            humidityValue.Text = "--";
            return;
        }

        // The minimum and maximum are the extremes across all days, and only the middle value is
        // a true mean of daily averages. The range shown is therefore the full span of the year.
        double minTemp = daily.Min(d => d.MinTemp);
        double maxTemp = daily.Max(d => d.MaxTemp);
        double avgTemp = daily.Average(d => d.AvgTemp);
        // For example, with an average of 12.3 °C and extremes of -4 and 31 °C, this reads "Avg:
        // 12.3°C | Range: -4 – 31°C", with thin spaces around the dash.
        tempValue.Text = $"Avg: {FormatCompactTemperature(avgTemp, useImperial)} | Range: {FormatCompactTemperatureRange(minTemp, maxTemp, useImperial)}";

        double minWind = daily.Min(d => d.MinWindSpeed);
        double maxWind = daily.Max(d => d.MaxWindSpeed);
        double avgWind = daily.Average(d => d.AvgWindSpeed);
        windValue.Text = $"Avg: {FormatCompactWindSpeed(avgWind, useImperial)} | Range: {FormatCompactWindSpeedRange(minWind, maxWind, useImperial)}";

        // Negative daily values are clamped to zero, so they cannot reduce the yearly total.
        double totalRainMm = daily.Sum(d => Math.Max(0.0, d.Precipitation));
        rainValue.Text = FormatPrecipitation(totalRainMm, useImperial);

        HourlyWeatherData[] hourly = globalSettings.HourlyWeatherData;
        // Each hourly reading is clamped to 0 to 100 before averaging, and the mean is shown as a
        // whole percent.
        humidityValue.Text = hourly is { Length: > 0 }
            ? $"{hourly.Average(h => Math.Clamp(ToFiniteDouble(h.RelativeHumidity), 0.0, 100.0)):0}%"
            : "--";
    }

    /// <summary>
    /// Wraps the settings' daily and hourly arrays in an InsightWeatherFrame and delegates to the
    /// frame overload.
    /// </summary>
    private static void UpdateDegreeDaysChart(
        IGlobalSettings globalSettings,
        DegreeDaysChart chart,
        NumericalBinding heatingSetpoint,
        NumericalBinding coolingSetpoint,
        bool setpointsUseImperial)
    {
        UpdateDegreeDaysChart(new InsightWeatherFrame(globalSettings.WeatherData, globalSettings.HourlyWeatherData), chart, heatingSetpoint, coolingSetpoint, setpointsUseImperial);
    }

    private static void UpdateDegreeDaysChart(
        InsightWeatherFrame weather,
        DegreeDaysChart chart,
        NumericalBinding heatingSetpoint,
        NumericalBinding coolingSetpoint,
        bool setpointsUseImperial)
    {
        // The setpoints are converted to Celsius when the bindings hold Fahrenheit (65 °F gives
        // about 18.33 °C). They are assigned before SetData, so they are already in place when the
        // data is set.
        chart.HeatingSetpointCelsius = ConvertDegreeDayThresholdToCelsius(heatingSetpoint.CurrentValue, setpointsUseImperial);
        chart.CoolingSetpointCelsius = ConvertDegreeDayThresholdToCelsius(coolingSetpoint.CurrentValue, setpointsUseImperial);
        chart.SetData(weather.Daily, weather.Hourly);
    }

    /// <summary>
    /// Writes a bold, markdown-style count of days on which every selected hour falls in the
    /// no-stress UTCI band, for the given sun and wind options.
    /// </summary>
    private static void UpdateUtciComfortSummary(
        HourlyWeatherData[]? hourly,
        TextBlock target,
        NumericalBinding startHour,
        NumericalBinding endHour,
        bool includeSun,
        bool includeWind)
    {
        if (hourly is null || hourly.Length == 0)
        {
            target.Text = "Comfortable: **--**";
            return;
        }

        // Hours are rounded and clamped to 0 to 24, so an end of 24 means the window runs through
        // hour 23.
        int start = Math.Clamp((int)Math.Round(startHour.CurrentValue), 0, 24);
        int end = Math.Clamp((int)Math.Round(endHour.CurrentValue), 0, 24);
        // A start equal to the end selects no hours, which is reported separately below rather
        // than as zero comfortable days.
        int[] selectedHours = GetSelectedComfortHours(start, end);
        if (selectedHours.Length == 0)
        {
            target.Text = "Comfortable: **0 days | No hours selected**";
            return;
        }

        int comfortableDays = CountComfortableDays(hourly, selectedHours, includeSun, includeWind);
        // The baseline always includes both sun and wind. When both flags are already on, the two
        // counts are equal and the summary reads "Baseline".
        int baselineDays = CountComfortableDays(hourly, selectedHours, true, true);
        target.Text = $"Comfortable: **{FormatComfortableDaysSummary(comfortableDays, baselineDays, includeSun && includeWind)}**";
    }

    /// <summary>
    /// The end is exclusive. For example, 8 to 18 gives hours 8 to 17, and 22 to 6 wraps past
    /// midnight to give 22, 23 and 0 to 5. Equal bounds give an empty array.
    /// </summary>
    private static int[] GetSelectedComfortHours(int startInclusive, int endExclusive)
    {
        if (startInclusive < endExclusive)
        {
            return Enumerable.Range(startInclusive, endExclusive - startInclusive)
                .Where(h => h >= 0 && h < 24)
                .ToArray();
        }

        if (startInclusive > endExclusive)
        {
            return Enumerable.Range(0, 24)
                .Where(h => h >= startInclusive || h < endExclusive)
                .ToArray();
        }

        return [];
    }

    /// <summary>
    /// A day counts only when every selected hour passes IsNoStressUtci. The first failing hour
    /// ends the check for that day.
    /// </summary>
    private static int CountComfortableDays(
        HourlyWeatherData[] hourly,
        IReadOnlyList<int> selectedHours,
        bool includeSun,
        bool includeWind)
    {
        if (selectedHours.Count == 0)
        {
            return 0;
        }

        // The per-hour UTCI values are read below as day * 24 + hour for 365 days, so the loop
        // reads the first 8760 entries. A null series gives zero days.
        float[]? values = syrarix.Core.Weather.AnnualWeatherSeries.CreateValues(
            hourly,
            h => UtciWeatherEvaluator.Calculate(h, includeSun, includeWind, 0.2));
        if (values is null)
        {
            return 0;
        }

        int comfortableDays = 0;
        for (int day = 0; day < 365; day++)
        {
            bool comfortableDay = true;
            foreach (int hour in selectedHours)
            {
                int index = day * 24 + hour;
                if (!IsNoStressUtci(values[index]))
                {
                    comfortableDay = false;
                    break;
                }
            }

            if (comfortableDay)
            {
                comfortableDays++;
            }
        }

        return comfortableDays;
    }

    /// <summary>
    /// The band excludes 9.0 but includes 26.0. NaN and infinite values never count as comfortable.
    /// </summary>
    private static bool IsNoStressUtci(double utci)
    {
        return !double.IsNaN(utci) &&
               !double.IsInfinity(utci) &&
               utci > 9.0 &&
               utci <= 26.0;
    }

    /// <summary>
    /// When isBaseline is false, the count is compared with the baseline. For example, 120 against
    /// 150 gives "120 days | 30 fewer comfortable days", and equal counts give "0 change vs
    /// baseline".
    /// </summary>
    private static string FormatComfortableDaysSummary(int days, int baselineDays, bool isBaseline)
    {
        string day = FormatDayCount(days);
        if (isBaseline)
        {
            return $"{day} | Baseline";
        }

        int delta = days - baselineDays;
        if (delta > 0)
        {
            return $"{day} | {delta} more comfortable {FormatNoun(delta, "day", "days")}";
        }

        if (delta < 0)
        {
            int absoluteDelta = Math.Abs(delta);
            return $"{day} | {absoluteDelta} fewer comfortable {FormatNoun(absoluteDelta, "day", "days")}";
        }

        return $"{day} | 0 change vs baseline";
    }

    /// <summary>
    /// The count is followed by the noun form chosen by FormatNoun for that number.
    /// </summary>
    private static string FormatDayCount(int days)
    {
        return $"{days} {FormatNoun(days, "day", "days")}";
    }

    /// <summary>
    /// The setpoint is treated as Fahrenheit only when valueIsImperial is true. Otherwise it is
    /// returned unchanged as Celsius.
    /// </summary>
    private static double ConvertDegreeDayThresholdToCelsius(double value, bool valueIsImperial)
    {
        return valueIsImperial ? FahrenheitToCelsius(value) : value;
    }
}
