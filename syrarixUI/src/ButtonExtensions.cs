/*
 * Builds and styles buttons for the UI and formats season tooltip text. The extension methods
 * change a Button and return the same instance, so calls can be chained. The factory methods
 * create Button, SelectionButton and SplitButton instances with shared tooltip placement, sizes
 * from Settings and colors from StyleManager. ShiftSeasonMonthsForHemisphere moves a month range
 * by six months for the southern hemisphere, and FormatSeasonRangeTooltip uses it before filling a
 * format string with month names and days.
 */
using System;
using System.Drawing;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI;

public static class ButtonExtensions
{
    public static Button WithOutlinerRowColors(this Button button)
    {
        // In dark mode the button is returned with its colors unchanged.
        if (StyleManager.CurrentTheme.IsDarkMode)
            return button;

        // On light themes, translucent black overlays with rising alpha (25, 45 and 60 of 255)
        // darken the row for the off-hover, on and on-hover states.
        button.OffHoverColor = new SKColor(0, 0, 0, 25);
        button.OnColor = new SKColor(0, 0, 0, 45);
        button.OnHoverColor = new SKColor(0, 0, 0, 60);

        return button;
    }

    public static Button Stretch(this Button button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    public static Button SubscribeClick(this Button button, Action<System.Reactive.Unit> handler)
    {
        // The subscription returned by Subscribe is not stored, so the caller cannot dispose it
        // through this method.
        button.Clicked.Subscribe(handler);
        return button;
    }

    public static Button CreateToggleButton(
        string text,
        string tooltipText = null,
        BooleanBinding binding = null)
    {
        // Passing the binding makes this a toggle. A null tooltipText falls back to the button
        // text, and the tooltip sits above the button, 5 units up.
        return new Button(text, binding)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TooltipAnchor = Anchor.Top,
            TooltipOffset = new SizeF(0, -5),
            TooltipText = tooltipText ?? text
        };
    }

    public static (int StartMonth, int EndMonth) ShiftSeasonMonthsForHemisphere(
        bool isSouthernHemisphere,
        int startMonth,
        int endMonth)
    {
        // Months are 1-based, and northern-hemisphere ranges pass through unchanged.
        if (!isSouthernHemisphere)
        {
            return (startMonth, endMonth);
        }

        // (m + 5) % 12 + 1 adds six months and wraps past December: 1 becomes 7, 6 becomes 12, 7
        // becomes 1 and 12 becomes 6.
        return ((startMonth + 5) % 12 + 1, (endMonth + 5) % 12 + 1);
    }

    public static string FormatSeasonRangeTooltip(
        string format,
        bool isSouthernHemisphere,
        int startMonth,
        int startDay,
        int endMonth,
        int endDay)
    {
        // Only the months are shifted. Days are kept, so March 20 to June 20 becomes September 20
        // to December 20 in the southern hemisphere.
        var (displayStartMonth, displayEndMonth) = ShiftSeasonMonthsForHemisphere(
            isSouthernHemisphere,
            startMonth,
            endMonth);

        // The format string takes the start date as {0} and the end date as {1}.
        return string.Format(
            format,
            FormatMonthDay(displayStartMonth, startDay),
            FormatMonthDay(displayEndMonth, endDay));
    }

    private static string FormatMonthDay(int month, int day)
    {
        // The invariant culture gives English month names. GetMonthName returns an empty name for
        // 13 and throws for values outside 1 to 13.
        return $"{System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month)} {day}";
    }

    public static Button CreateStandardButton(
        string text,
        Action<System.Reactive.Unit> clickHandler,
        string tooltipText = null)
    {
        // The null binding makes this a plain push button.
        var button = new Button(text, null)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TooltipAnchor = Anchor.Top,
            TooltipOffset = new SizeF(0, -5)
        };

        button.TooltipText = tooltipText ?? text;

        button.Clicked.Subscribe(clickHandler);

        return button;
    }

    public static Button CreateHUDButton(
        string iconPath,
        string tooltipText,
        BooleanBinding binding = null)
    {
        // The icon is tinted with the header foreground color that StyleManager returns at the
        // time of the call, then passed to the Icon overload.
        var icon = Icon.FromEmbeddedResource(iconPath);
        icon.TintColor = StyleManager.GetColor(ColorKey.HeaderForeground);
        return CreateHUDButton(icon, tooltipText, binding);
    }

    public static Button CreateHUDButton(
        Icon icon,
        string tooltipText,
        BooleanBinding binding = null)
    {
        // The button is a square the size of an icon. Its tooltip opens to the right with no delay
        // and is pulled 10 units back toward the button.
        var button = new Button(icon, binding)
        {
            FixedHeight = Settings.IconSize,
            FixedWidth = Settings.IconSize,
            Padding = new Padding(Settings.HUDSpacing),
            TooltipAnchor = Anchor.Right,
            TooltipDelay = 0,
            TooltipOffset = new SizeF(-10, 0),
            TooltipText = tooltipText
        };

        return button;
    }

    public static SelectionButton CreateSelectionButton(
        string keyword,
        NumericalBinding objectCount,
        Action<System.Reactive.Unit> onRemove,
        Action<System.Reactive.Unit> onAdd,
        Action<System.Reactive.Unit> onClear,
        string tooltipText = null)
    {
        var button = new SelectionButton(keyword)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ObjectCount = objectCount,
            TooltipAnchor = Anchor.Top,
            TooltipOffset = new SizeF(0, -5)
        };

        // Every tooltip is built from the keyword; for example, "Mesh" gives "Add Mesh", "Remove
        // Mesh objects", "Add to Mesh objects" and "Clear Mesh objects".
        button.TooltipText = tooltipText ?? $"Add {keyword}";
        button.RemoveTooltipText = $"Remove {keyword} objects";
        button.AddTooltipText = $"Add to {keyword} objects";
        button.ClearTooltipText = $"Clear {keyword} objects";

        // Each handler listens to its own click stream, so remove, add and clear fire on their
        // own.
        button.RemoveClicked.Subscribe(onRemove);
        button.AddClicked.Subscribe(onAdd);
        button.ClearClicked.Subscribe(onClear);

        return button;
    }

    public static SplitButton CreateHUDSplitButton(
        string iconPath,
        string tooltipText,
        BooleanBinding binding = null)
    {
        var icon = Icon.FromEmbeddedResource(iconPath);
        icon.TintColor = StyleManager.GetColor(ColorKey.HeaderForeground);

        // The float settings are cast to int, which drops any fraction. The content padding is
        // applied only on the top edge.
        var splitButton = new SplitButton(icon, null, true, binding)
        {
            ItemSize = (int)Settings.IconSize,
            ContentPadding = new Padding(0, Settings.HUDSpacing, 0, 0),
            ItemPadding = new Padding(Settings.HUDSpacing),
            ContentSpacing = (int)Settings.HUDSpacing,
            TooltipAnchor = Anchor.Right,
            TooltipDelay = 0,
            TooltipOffset = new SizeF(-10, 0),
            TooltipText = tooltipText
        };

        return splitButton;
    }
}
