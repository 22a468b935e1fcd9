using System;
using System.Collections.Generic;
using System.Reactive;
using syrarix.UI;
using syrarix.UI.Controls;
using syrarix.UI.Core;

namespace syrarix.Exporters
{
    /// <summary>
    /// Content for the "can't generate this report yet" popup. It lists what's
    /// wrong and, where the caller asks for it, an "Open X" button for the
    /// Sunlight, Wind or Stormwater setup, followed by a Cancel. The chosen
    /// action ("Sunlight", "Wind", "Stormwater", or null for Cancel) is passed
    /// to the callback.
    /// </summary>
    internal static class ReportPreflightDialog
    {
        /// <summary>
        /// Fixed width the content is measured against in Build; the popup must use the same width
        /// or the returned height no longer fits.
        /// </summary>
        internal const int DialogWidth = 480;

        /// <summary>
        /// Returns the panel with its natural height at DialogWidth. Every button sends its action
        /// string and only Cancel sends null, so the callback must treat null as dismissal.
        /// </summary>
        internal static (Panel Panel, double Height) Build(
            IReadOnlyList<string> problems, bool offerSunlight, bool offerWind,
            bool offerStormwater, Action<string> onChoose)
        {
            var root = new StackPanel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.OverlayBar),
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(20f),
                Spacing = 8f,
                IsScrollable = false,
            };

            root.AddChild(new Label("Report cannot be generated:")
            {
                Font = LabelFont.Caption,
                IsEditable = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });

            foreach (var problem in problems)
                root.AddChild(new TextBlock("• " + problem)
                {
                    Font = LabelFont.Body,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                });

            root.AddChild(new Panel { FixedHeight = Settings.SpaceSingle });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Spacing = Settings.ContentSpacing,
            };
            if (offerSunlight) buttons.AddChild(DialogButton("Open Sunlight", "Sunlight"));
            if (offerWind) buttons.AddChild(DialogButton("Open Wind", "Wind"));
            if (offerStormwater) buttons.AddChild(DialogButton("Open Stormwater", "Stormwater"));
            // The row is added only when at least one offer is made, so a Cancel-only dialog
            // carries no empty row taking up spacing.
            if (buttons.Children.Count > 0) root.AddChild(buttons);

            root.AddChild(DialogButton("Cancel", null));

            // Measure with infinite height: the natural (uncapped) height of
            // the stack is what the popup sizes to.
            root.Measure(new System.Drawing.SizeF(DialogWidth, float.PositiveInfinity));
            return (root, root.DesiredSize.Height);

            Button DialogButton(string label, string action)
            {
                var button = new Button(label)
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    FixedHeight = Settings.SliderHeight,
                    CornerRadius = 4f,
                    Font = LabelFont.Body,
                };
                // Each button captures its own action string; the callback can fire many times if
                // the caller does not close the dialog on the first choice.
                button.Clicked.Subscribe(_ => onChoose(action));
                return button;
            }
        }
    }
}
