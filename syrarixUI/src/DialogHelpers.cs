/*
 * Factory methods that give the overlays a shared look: a rounded, shadowed vertical panel, a
 * centred header, a labelled input field and a status text. Each call builds new panels and
 * labels, so no control is shared between dialogs. Colours come from StyleManager lookups rather
 * than fixed values. Callers add the returned controls to their own panels and keep references to
 * the parts they later read or change.
 */
using syrarix.UI;
using syrarix.UI.Core;
using syrarix.UI.Controls;
using SkiaSharp;
using System;

namespace syrarix.UI
{
    public static class DialogHelpers
    {
        public static StackPanel CreateBaseDialogPanel()
        {
            // Children are stacked vertically 6 apart; callers add content and may override the
            // height.
            return new StackPanel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.Bg2),
                CornerRadius = 6,
                Padding = new Padding(30, 40, 30, 30),

                EnableDropShadow = true,
                ShadowDy = 6,
                ShadowSigmaX = 4,
                ShadowSigmaY = 4,
                ShadowColor = SKColors.Black.WithAlpha(100),

                Spacing = 6,
                Orientation = Orientation.Vertical
            };
        }

        /// <summary>
        /// Every header uses the same embedded login icon at 48 by 48, tinted with the accent
        /// colour; only the two texts vary.
        /// </summary>
        public static StackPanel CreateHeader(string titleText, string subText)
        {
            var header = new StackPanel
            {
                Spacing = 5,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var icon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Auth_Login.svg");
            icon.FixedHeight = 48;
            icon.FixedWidth = 48;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.TintColor = StyleManager.GetColor(ColorKey.Accent);

            var titleLabel = new Label(titleText)
            {
                Font = LabelFont.Large,
                HorizontalAlignment = HorizontalAlignment.Center,
                Alignment = TextAlignment.Center
            };

            var subLabel = new TextBlock(subText)
            {
                Font = LabelFont.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeightMultiplier = 1.3f
            };

            header.AddChild(icon);
            header.AddChild(titleLabel);
            header.AddChild(subLabel);

            return header;
        }

        /// <summary>
        /// Returns the group panel to place in the layout and the editable Label itself, which
        /// callers read and clear through its Text. The caption is a non-editable Label holding the
        /// placeholder text, with the 28-high field box below it inside the 45-high group.
        /// </summary>
        public static (Panel groupPanel, Label inputLabel) CreateInputField(string placeholder, bool isPassword = false)
        {
            var groupPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = 45,
                Orientation = Orientation.Vertical,
                Spacing = 2
            };

            var headerLabel = new Label(placeholder)
            {
                Font = LabelFont.Medium,
                IsEditable = false,
            };

            var fieldContainer = new StackPanel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.Bg5),
                CornerRadius = 4,
                Padding = new Padding(8, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = 28,
                Orientation = Orientation.Horizontal,
            };

            var input = new Label("")
            {
                Font = LabelFont.Medium,
                IsEditable = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsPassword = isPassword,
            };

            fieldContainer.AddChild(input);

            // Password mode adds an eye button that reveals the text only while the mouse button
            // is held: MouseDown clears IsPassword and MouseUp sets it again.
            if (isPassword)
            {
                var toggleBtn = new Button(Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Main_Views.svg"))
                {
                    Font = LabelFont.Medium,
                    FixedWidth = 25,
                    Padding = new Padding(0),
                    OffColor = SKColors.Transparent,
                };

                toggleBtn.MouseDown.Subscribe(_ => input.IsPassword = false);
                toggleBtn.MouseUp.Subscribe(_ => input.IsPassword = true);

                fieldContainer.AddChild(toggleBtn);
            }

            groupPanel.AddChild(headerLabel);
            groupPanel.AddChild(fieldContainer);

            return (groupPanel, input);
        }



        /// <summary>
        /// Starts empty; callers set Text and decide visibility, either through Visible or through
        /// a swappable section.
        /// </summary>
        public static TextBlock CreateStatusLabel()
        {
            return new TextBlock("")
            {
                Font = LabelFont.Small,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeightMultiplier = 1.3f
            };
        }
    }
}
