/*
 * Shows a prompt that another device is asking for this license, with a live countdown and buttons
 * to release or keep it. Both buttons and the countdown timeout go through one RespondAsync, which
 * sends the answer to the auth service and closes the dialog through onClose on a final result. A
 * closed flag, set by Close or when the page is disposed, stops the countdown and blocks further
 * responses, while isSubmitting blocks overlapping ones. When the countdown runs out, the dialog
 * answers "keep" on its own.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace syrarix.UI
{
    public static class ClaimRequestOverlay
    {
        public static Control Build(IAuthService authService, SeatClaimRequest request, Action onClose)
        {
            var page = DialogHelpers.CreateBaseDialogPanel();
            page.FixedHeight = null;

            // Falls back to a generic name when the device name is null, empty or whitespace.
            var requesterName = string.IsNullOrWhiteSpace(request.RequesterDeviceName)
                ? "Another computer"
                : request.RequesterDeviceName;

            page.AddChild(DialogHelpers.CreateHeader("License request", requesterName + " is requesting this license"));

            page.AddVerticalSpace(Settings.SpaceHalf);

            // The StringBinding lets the countdown loop change the label by setting its Text.
            var countdownText = new StringBinding(FormatCountdown(request.SecondsRemaining));
            var countdown = new Label(countdownText)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Alignment = TextAlignment.Center,
                Font = LabelFont.Medium,
                IsEditable = false,
            };
            page.AddChild(countdown);

            var statusLabel = DialogHelpers.CreateStatusLabel();
            // Hidden until a response comes back without a final result.
            statusLabel.Visible = false;
            page.AddChild(statusLabel);

            page.AddVerticalSpace(Settings.SpaceHalf);

            var releaseButton = new Button("Release license")
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = 28,
                CornerRadius = 4,
                Font = LabelFont.Small
            };

            var keepButton = new Button("Keep license")
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = 28,
                CornerRadius = 4,
                Font = LabelFont.Small
            };

            bool closed = false;
            bool isSubmitting = false;
            // onClose runs at most once, even if a response and the timeout both finish.
            void Close()
            {
                if (closed) return;
                closed = true;
                onClose();
            }

            // approve true releases the license and false keeps it. The method returns without
            // effect while a response is pending or after closing, so a timeout during a manual
            // click sends nothing.
            async Task RespondAsync(bool approve)
            {
                if (isSubmitting || closed) return;
                isSubmitting = true;
                // Dimming only signals the pending state; repeat clicks are stopped by the guard.
                releaseButton.Opacity = 0.55f;
                keepButton.Opacity = 0.55f;

                try
                {
                    var result = await authService.RespondToSeatClaimAsync(approve);
                    // Closes on transfer, on decline, or on a result that is not open and carries
                    // no message. Any other result keeps the dialog open and shows the message, or
                    // a default text when it is empty.
                    if (result.IsTransferred)
                    {
                        Close();
                    }
                    else if (result.IsDeclined || (!result.IsOpen && string.IsNullOrEmpty(result.Message)))
                    {
                        Close();
                    }
                    else
                    {
                        statusLabel.Text = string.IsNullOrEmpty(result.Message)
                            ? "Could not send the response. Please try again."
                            : result.Message;
                        statusLabel.Visible = true;
                    }
                }
                finally
                {
                    isSubmitting = false;
                    // After Close the buttons stay dimmed.
                    if (!closed)
                    {
                        releaseButton.Opacity = 1f;
                        keepButton.Opacity = 1f;
                    }
                }
            }

            releaseButton.Clicked.Subscribe(async _ => await RespondAsync(true));
            keepButton.Clicked.Subscribe(async _ => await RespondAsync(false));

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = Settings.ContentSpacing,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            buttons.AddChild(releaseButton);
            buttons.AddChild(keepButton);
            page.AddChild(buttons);

            _ = UpdateCountdownAsync();
            // Disposal marks the dialog closed without calling onClose, which ends the countdown
            // loop within a second and cancels the automatic reply.
            page.TrackDispose(() => closed = true);

            return page;

            // Counts from SecondsRemaining (clamped at 0) down to 1, updating once a second, then
            // shows 0:00 for 2 seconds and answers keep. With 3 seconds it shows 0:03, 0:02, 0:01,
            // then 0:00, and the reply goes out about 5 seconds after start; zero or negative
            // skips the loop.
            async Task UpdateCountdownAsync()
            {
                for (int secondsLeft = Math.Max(0, request.SecondsRemaining); secondsLeft > 0 && !closed; secondsLeft--)
                {
                    countdownText.Text = FormatCountdown(secondsLeft);
                    await Task.Delay(1000);
                }

                if (closed) return;
                countdownText.Text = FormatCountdown(0);
                await Task.Delay(2000);
                if (!closed) await RespondAsync(false);
            }
        }

        /// <summary>
        /// Builds minutes and zero-padded seconds from a clamped count: 125 gives "2:05", and -4
        /// gives "0:00".
        /// </summary>
        private static string FormatCountdown(int seconds)
        {
            int safe = Math.Max(0, seconds);
            return $"It will be released in {safe / 60}:{safe % 60:00}.";
        }
    }
}
