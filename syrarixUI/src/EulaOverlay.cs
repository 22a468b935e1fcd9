/*
 * Builds the end-user license agreement dialog that must be accepted before use. It holds a
 * header, a message with a link, an accept toggle, a hidden status line and a submit button. The
 * toggle writes a BooleanBinding that both the button's look and its click handler read. A local
 * isSubmitting flag, shared by the closures, stops a second submit while AcceptEulaAsync runs.
 * Clicking the message link or the EULA label opens the agreement through the shell. The binding
 * handler is removed through TrackDispose when the panel is disposed.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using System.ComponentModel;
using System.Diagnostics;

namespace syrarix.UI;

public static class EulaOverlay
{
    private const string EulaUrl = "https://syrarix.com/eula/";
    /// <summary>
    /// Width shared by the status label and the acceptance row so the two line up under each other.
    /// </summary>
    private const float DialogContentWidth = 500f;

    public static Control Build(IAuthService authService)
    {
        StackPanel dialogPanel = DialogHelpers.CreateBaseDialogPanel();
        // Cleared so the panel's height follows its content instead of the base dialog's fixed
        // height.
        dialogPanel.FixedHeight = null;
        dialogPanel.AddChild(CreateHeader());

        var accepted = new BooleanBinding();
        Control acceptanceRow = CreateAcceptanceRow(accepted);
        Control messageLabel = CreateMessage();
        // Starts off, so the status section stays empty until SetStatusAsync turns it on.
        var statusBinding = new BooleanBinding { Active = false };
        TextBlock statusLabel = DialogHelpers.CreateStatusLabel();
        statusLabel.FixedWidth = DialogContentWidth;
        statusLabel.HorizontalAlignment = HorizontalAlignment.Center;

        var actionButton = new Button("Accept and continue", null)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = 28,
            CornerRadius = 4,
            Font = LabelFont.ControlSmallBold
        };

        // Captured by both RefreshActionState and the click handler, so the closures share one
        // flag for the life of the panel.
        bool isSubmitting = false;
        void RefreshActionState()
        {
            // The button is only dimmed, never disabled, so a click with the toggle off still
            // reaches the handler and shows a hint. For example, accepted off gives 0.55, accepted
            // on and idle gives 1.0, and a running save gives 0.55.
            actionButton.Opacity = accepted.Active && !isSubmitting ? 1.0f : 0.55f;
            actionButton.Text = isSubmitting ? "Saving..." : "Accept and continue";
        }

        PropertyChangedEventHandler acceptedChangedHandler = (_, _) => RefreshActionState();
        accepted.PropertyChanged += acceptedChangedHandler;
        // The binding is local to this panel, and unsubscribing on dispose keeps the handler from
        // running against a disposed button.
        dialogPanel.TrackDispose(() => accepted.PropertyChanged -= acceptedChangedHandler);

        actionButton.Clicked.Subscribe(async _ =>
        {
            // Ignores clicks that arrive while a save is still awaited.
            if (isSubmitting) return;

            if (!accepted.Active)
            {
                // Error statuses stay visible; SetStatusAsync only hides non-error messages after
                // its delay.
                await SetStatusAsync(statusLabel, statusBinding, "Turn on the acceptance toggle to continue.", isError: true);
                return;
            }

            isSubmitting = true;
            RefreshActionState();
            // Hides any earlier error before the new attempt.
            statusBinding.Active = false;
            try
            {
                // On success this handler shows nothing further; only a failed result produces a
                // message, with a fixed text when ErrorMessage is null.
                AuthResult result = await authService.AcceptEulaAsync();
                if (!result.Success)
                    await SetStatusAsync(statusLabel, statusBinding, result.ErrorMessage ?? "Could not save your acceptance.", isError: true);
            }
            finally
            {
                // Runs even if AcceptEulaAsync throws, so the button always leaves the "Saving..."
                // state.
                isSubmitting = false;
                RefreshActionState();
            }
        });

        dialogPanel.AddVerticalSpace(Settings.SpaceSingle);
        dialogPanel.AddChild(messageLabel);
        dialogPanel.AddVerticalSpace(Settings.SpaceSingle);
        dialogPanel.AddChild(acceptanceRow);
        // statusBinding chooses between a builder that adds nothing and one that adds statusLabel.
        dialogPanel.AddSwappableSection(statusBinding, _ => { }, p => p.AddChild(statusLabel));
        dialogPanel.AddVerticalSpace(Settings.SpaceHalf);
        dialogPanel.AddChild(actionButton);
        // Sets the initial label and opacity, because the handler only runs when the toggle later
        // changes.
        RefreshActionState();

        return dialogPanel;
    }

    private static Control CreateHeader()
    {
        var header = new StackPanel
        {
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        Icon icon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Auth_Login.svg");
        icon.FixedHeight = 48;
        icon.FixedWidth = 48;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.TintColor = StyleManager.GetColor(ColorKey.DialogStarPink);

        var title = new Label("One last thing")
        {
            Font = LabelFont.ControlMediumBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Alignment = TextAlignment.Center,
            IsEditable = false
        };

        header.AddChild(icon);
        header.AddChild(title);
        return header;
    }

    private static Control CreateMessage()
    {
        // The bracketed link markup is what makes the TextBlock raise LinkClicked.
        var message = new TextBlock("Before you start using syrarix, we need your acceptance of the [End User License Agreement](https://syrarix.com/eula/).\nIt defines your usage rights and the limits of our liability.")
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Font = LabelFont.Default,
            TextAlignment = TextAlignment.Center,
            LineHeightMultiplier = 1.35f,
            IsSelectable = false
        };
        // The clicked link's value is ignored, and the fixed EULA address is opened instead.
        message.LinkClicked += _ => OpenEula();
        return message;
    }

    /// <summary>
    /// Puts the label and the toggle side by side; the toggle is bound directly to accepted, so
    /// flipping it raises the PropertyChanged that refreshes the button.
    /// </summary>
    private static Control CreateAcceptanceRow(BooleanBinding accepted)
    {
        var row = new StackPanel
        {
            FixedWidth = DialogContentWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Padding = new Padding(0),
            ChildAlignment = LayoutAlignment.Center
        };

        Control label = CreateAcceptanceLabel();

        var toggle = new ToggleSwitch
        {
            Binding = accepted,
            PreferredWidth = 34,
            PreferredHeight = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyToggleColors(toggle);

        row.AddChild(label);
        row.AddChild(toggle);
        return row;
    }

    private static Control CreateAcceptanceLabel()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var question = new Label("I accept the ")
        {
            Font = LabelFont.Default,
            IsEditable = false,
            VerticalAlignment = VerticalAlignment.Center
        };

        Control link = CreateLinkLabel("EULA");

        panel.AddChild(question);
        panel.AddChild(link);
        return panel;
    }

    private static Control CreateLinkLabel(string text)
    {
        var link = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            TooltipText = EulaUrl
        };

        var label = new Label(text)
        {
            Font = LabelFont.ControlSmallBold,
            IsEditable = false,
            VerticalAlignment = VerticalAlignment.Center
        };

        link.AddChild(label);

        // The cursor changes only through the CursorChanged callback, and nothing happens if no
        // one has set it.
        link.MouseEnter.Subscribe(_ => link.CursorChanged?.Invoke(CursorType.Hand));
        link.MouseLeave.Subscribe(_ => link.CursorChanged?.Invoke(CursorType.Default));
        link.MouseClick.Subscribe(e =>
        {
            OpenEula();
            // Marks the click handled so it doesn't go on to the parent controls.
            e.Handled = true;
        });

        return link;
    }

    private static void ApplyToggleColors(ToggleSwitch toggle)
    {
        // The theme is read once when the toggle is built, so the toggle keeps these colors if the
        // theme changes later. In dark mode the on state is a light track with a dark knob; light
        // mode reverses this.
        if (StyleManager.CurrentTheme.IsDarkMode)
        {
            toggle.OffTrackColor = new SkiaSharp.SKColor(96, 96, 96);
            toggle.OffKnobColor = new SkiaSharp.SKColor(235, 235, 235);
            toggle.OnTrackColor = new SkiaSharp.SKColor(235, 235, 235);
            toggle.OnKnobColor = new SkiaSharp.SKColor(32, 32, 32);
        }
        else
        {
            toggle.OffTrackColor = new SkiaSharp.SKColor(218, 218, 218);
            toggle.OffKnobColor = new SkiaSharp.SKColor(80, 80, 80);
            toggle.OnTrackColor = new SkiaSharp.SKColor(45, 45, 45);
            toggle.OnKnobColor = SkiaSharp.SKColors.White;
        }
    }

    /// <summary>
    /// Shows message at once by activating the binding. Non-error messages are hidden again after
    /// 2000 ms; errors stay until the binding is reset, as the click handler does before each
    /// submit.
    /// </summary>
    private static async Task SetStatusAsync(TextBlock label, BooleanBinding binding, string message, bool isError)
    {
        label.Text = message;
        binding.Active = true;

        if (!isError)
        {
            await Task.Delay(2000);
            binding.Active = false;
        }
    }

    private static void OpenEula()
    {
        try
        {
            // UseShellExecute lets the OS open the address with its default handler. Any exception
            // from starting the process is caught and discarded, so a click then does nothing
            // visible.
            Process.Start(new ProcessStartInfo
            {
                FileName = EulaUrl,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}
