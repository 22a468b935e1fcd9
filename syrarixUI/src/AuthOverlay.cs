/*
 * Builds a two-step email sign-in dialog: the user enters an email, and if the service asks for a
 * one-time code, the dialog swaps to a code field and a back button. One BooleanBinding (called
 * headers in Build and isOtpMode in BuildFooter) drives the header, the input field, the action
 * button text and the back button together. A second binding shows or hides the status line. Build
 * lays out the sections in order and hands the controls to BuildFooter, which wires the submit
 * logic to the button and to Enter in either field. A successful sign-in either switches to the
 * EULA overlay through the callback or marks the service as logged in.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using syrarix.UI.Controls;
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace syrarix.UI
{
    public static class AuthOverlay
    {
        /// <summary>
        /// Width given to the status label so it stays the same whatever the message length; the
        /// label is centred in the dialog.
        /// </summary>
        private const float StatusMessageWidth = 500f;

        /// <summary>
        /// Returns the whole dialog; onSwitchState is called only after a successful sign-in while
        /// the service still requires EULA acceptance.
        /// </summary>
        public static Control Build(IAuthService authService, Action<MainUI.OverlayState> onSwitchState)
        {
            var page = DialogHelpers.CreateBaseDialogPanel();
            // Leaves the height unfixed so the panel follows the content of whichever sections are
            // swapped in.
            page.FixedHeight = null;

            // In every swappable section here the first builder matches the inactive state and the
            // second the active one: headers inactive means the email step and active means the
            // code step, while statusActive active shows the status line.
            var headers = new BooleanBinding();
            var statusActive = new BooleanBinding();

            // ----------------------------------------------------
            // 1. HEADER (Swappable)
            // ----------------------------------------------------
            page.AddSwappableSection(headers,
                p => p.AddChild(DialogHelpers.CreateHeader("Welcome", "Log in to start changing the world")),
                p => p.AddChild(DialogHelpers.CreateHeader("Check your inbox", "Enter the code sent to your email"))
            );

            // ----------------------------------------------------
            // Body
            // ----------------------------------------------------
            page.AddVerticalSpace(Settings.SpaceHalf);

            // ----------------------------------------------------
            // 2. INPUT FIELDS (Swappable)
            // ----------------------------------------------------
            var emailGroup = DialogHelpers.CreateInputField("Email Address");
            var otpGroup = DialogHelpers.CreateInputField("Verification Code");

            // Reuses the header binding so the title and the visible field always change together.
            page.AddSwappableSection(headers,
                p => p.AddChild(emailGroup.Item1),
                p => p.AddChild(otpGroup.Item1)
            );

            // ----------------------------------------------------
            // 3. STATUS MESSAGES
            // ----------------------------------------------------
            var statusLabel = DialogHelpers.CreateStatusLabel();
            // Visibility is handled by the swappable section around the container, so the label
            // itself is left visible.
            statusLabel.Visible = true;
            statusLabel.FixedWidth = StatusMessageWidth;
            statusLabel.HorizontalAlignment = HorizontalAlignment.Center;

            var statusContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            statusContainer.AddChild(statusLabel);

            // The empty first builder means there is no status area at all while statusActive is
            // off.
            page.AddSwappableSection(statusActive,
                p => { },
                p => p.AddChild(statusContainer)
            );

            // ----------------------------------------------------
            // 4. FOOTER & ACTIONS
            // ----------------------------------------------------
            BuildFooter(page, authService, onSwitchState,
                emailGroup.Item2, otpGroup.Item2, statusLabel, statusActive, headers);

            return page;
        }

        /// <summary>
        /// Shows the message by activating the binding. Error messages stay until something turns
        /// the binding off, as the next submission does. Other messages hide after 2 seconds, and
        /// because that delay is awaited, callers do not continue until it ends: the code field
        /// appears, or login completes, about 2 seconds after the reply.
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

        /// <summary>
        /// emailInput and otpInput are the editable Labels from CreateInputField, and isOtpMode is
        /// the same binding Build uses as headers.
        /// </summary>
        private static void BuildFooter(Panel p, IAuthService authService, Action<MainUI.OverlayState> onSwitchState,
            Label emailInput, Label otpInput, TextBlock statusLabel, BooleanBinding statusBinding, BooleanBinding isOtpMode)
        {
            var footerPanel = new StackPanel
            {
                Spacing = 10,
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var actionBtn = new Button("Continue")
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FixedHeight = 28,
                CornerRadius = 4,
                Font = LabelFont.Small
            };

            // Re-entry guard shared by the click and both Enter handlers; it also stops the
            // mode-change handler from overwriting the progress text.
            bool isSubmitting = false;

            // Logic to update button text based on mode
            string GetBtnText() => isOtpMode.Active ? "Verify Code" : "Continue";

            // Ensure button text updates if mode changes (and we aren't currently loading)
            isOtpMode.PropertyChanged += (s, e) =>
            {
                // During a submission the text stays "Connecting..." or "Verifying..."; the
                // finally block sets the right text afterwards.
                if (!isSubmitting) actionBtn.Text = GetBtnText();
            };

            // Helper to switch states
            async Task SwitchToLoginMode(string successMsg)
            {
                // Waits out the 2-second success message before moving on.
                await SetStatusAsync(statusLabel, statusBinding, successMsg, false);

                // While EULA acceptance is pending, login is not marked; the overlay switches to
                // the Eula state instead.
                if (authService.RequiresEulaAcceptance.Active)
                {
                    onSwitchState(MainUI.OverlayState.Eula);
                }
                else
                {
                    authService.IsLoggedIn.Active = true;
                }
            }

            // Logic to handle login submission (shared by button press and Enter key)
            async Task HandleSubmitAsync()
            {
                // A second Enter or click while a request is pending returns here without a second
                // service call.
                if (isSubmitting) return;

                isSubmitting = true;
                actionBtn.Text = isOtpMode.Active ? "Verifying..." : "Connecting...";
                // Hides any error left over from a previous attempt.
                statusBinding.Active = false;

                try
                {
                    // --- PHASE 1: REQUEST OTP ---
                    if (!isOtpMode.Active)
                    {
                        var email = emailInput.Text;
                        if (string.IsNullOrWhiteSpace(email))
                        {
                            await SetStatusAsync(statusLabel, statusBinding, "Email is required.", isError: true);
                            // The early return still runs the finally block, so the guard is
                            // released and the button text restored.
                            return;
                        }

                        // The progress message is shown without the auto-hide, so it stays visible
                        // while the service call runs; every outcome below replaces or hides it.
                        statusLabel.Text = "Connecting...";
                        statusBinding.Active = true;
                        var result = await authService.AuthAsync(email);

                        // RequiresOtp is checked before SeatClaimAvailable, and both only when
                        // Success is false. In the code case, the service's ErrorMessage is shown
                        // as an informational note for 2 seconds, then the mode flips. In the
                        // seat-claim case, the progress line is only hidden and this method takes
                        // no further step.
                        if (!result.Success)
                        {
                            // Expected flow: Needs OTP -> switch UI
                            if (result.RequiresOtp)
                            {
                                await SetStatusAsync(statusLabel, statusBinding, result.ErrorMessage, isError: false);
                                isOtpMode.Active = true;
                                statusBinding.Active = false;
                            }
                            // Expected flow: Seat Claim
                            else if (result.SeatClaimAvailable) { statusBinding.Active = false; }
                            // Error Case: Show message
                            else
                            {
                                // Falls back to "Login failed" when the service gives no message,
                                // and the error stays visible.
                                await SetStatusAsync(statusLabel, statusBinding, result.ErrorMessage ?? "Login failed", isError: true);
                            }
                        }
                        else
                        {
                            await SwitchToLoginMode("Login successful!");
                        }
                    }
                    // --- PHASE 2: VERIFY OTP ---
                    else
                    {
                        var code = otpInput.Text;
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            await SetStatusAsync(statusLabel, statusBinding, "Code is required.", isError: true);
                            return;
                        }

                        statusLabel.Text = "Verifying...";
                        statusBinding.Active = true;
                        // Here SeatClaimAvailable is tested before Success, the reverse of phase
                        // 1, so a result carrying a seat claim takes that branch whatever Success
                        // says.
                        var result = await authService.AuthWithOTPAsync(code);

                        // Expected flow: Seat Claim
                        if (result.SeatClaimAvailable) { statusBinding.Active = false; }
                        else if (!result.Success)
                        {
                            // The code field and mode are kept so the user can correct the code
                            // and retry.
                            await SetStatusAsync(statusLabel, statusBinding, result.ErrorMessage ?? "Invalid code", isError: true);
                        }
                        else
                        {
                            await SwitchToLoginMode("Login successful!");
                        }
                    }
                }
                finally
                {
                    // Runs on every exit path, including early returns and exceptions from the
                    // service calls.
                    isSubmitting = false;
                    // Ensure button text matches current state after await
                    actionBtn.Text = GetBtnText();
                }
            }

            // Trigger via Click
            actionBtn.Clicked.Subscribe(async _ => await HandleSubmitAsync());

            // Trigger via Enter Key (for both inputs)
            emailInput.KeyDown += (s, e) =>
            {
                if (e.Key == ControlKey.Enter)
                {
                    // The returned task is discarded because the key handler is synchronous;
                    // exceptions from this submission are not observed here.
                    _ = HandleSubmitAsync();
                    e.Handled = true;
                }
            };
            otpInput.KeyDown += (s, e) =>
            {
                if (e.Key == ControlKey.Enter)
                {
                    _ = HandleSubmitAsync();
                    e.Handled = true;
                }
            };

            // ----------------------------------------------------
            // 5. BACK BUTTON (Swappable)
            // ----------------------------------------------------
            var backBtn = new Button("Use a different email")
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                OffColor = SkiaSharp.SKColors.Transparent,
                Font = LabelFont.Medium,
                Padding = new Padding(5)
            };

            // Returns to the email step. The email text is kept so it can be edited, and the code
            // is cleared so an old code is not shown when the code step comes back.
            backBtn.Clicked.Subscribe(_ =>
            {
                isOtpMode.Active = false;
                statusBinding.Active = false; // Disable binding to clear status if desired
                otpInput.Text = "";
            });

            var backContainer = new StackPanel { Orientation = Orientation.Vertical };
            // The back button exists only in code mode.
            backContainer.AddSwappableSection(isOtpMode,
                _ => { },
                pp => pp.AddChild(backBtn)
            );

            footerPanel.AddChild(actionBtn);
            footerPanel.AddChild(backContainer);
            p.AddChild(footerPanel);
        }
    }
}
