/*
 * Builds the dialog for a device without a license seat. It reads authService.Seat once to write
 * the description and choose the action. If the seat is claimable and its holder is online, one
 * button starts or cancels a seat request, and its label follows IsSeatRequestActive. Otherwise a
 * "Check again" button asks the service to recheck. A status line mirrors SeatRequestStatus, both
 * subscriptions are removed through TrackDispose on dispose, and a log-out button calls the
 * supplied callback.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using System.ComponentModel;
using System.Globalization;

namespace syrarix.UI;

/// <summary>
/// Dialog shown when the current device has no license seat
/// (<see cref="SeatState.Block"/>). Pure UI over the state and commands
/// <c>IAuthService</c> exposes. While the seat holder is online the user may
/// request the license; the button doubles as Cancel while a request is running.
/// </summary>
public static class SeatOverlay
{
    private const float DialogContentWidth = 420f;

    public static Control Build(IAuthService authService, Action onLogout)
    {
        StackPanel dialogPanel = DialogHelpers.CreateBaseDialogPanel();
        // Cleared so the dialog grows with the description and status text.
        dialogPanel.FixedHeight = null;

        SeatState seat = authService.Seat;
        // Both conditions must hold; a Locked seat or an offline holder gets the recheck button.
        // Seat is read only here, so the choice reflects the state when the panel was built.
        bool canRequest = seat.Block == SeatBlock.Claimable && seat.HolderOnline;

        dialogPanel.AddChild(DialogHelpers.CreateHeader("License in use", Describe(seat)));
        dialogPanel.AddVerticalSpace(Settings.SpaceHalf);

        TextBlock status = DialogHelpers.CreateStatusLabel();
        status.Font = LabelFont.Default;
        status.FixedWidth = DialogContentWidth;
        // Shows a null status text as empty; the handler below applies the same rule on every
        // change.
        status.Text = authService.SeatRequestStatus.Text ?? string.Empty;

        PropertyChangedEventHandler statusChanged = (_, _) => status.Text = authService.SeatRequestStatus.Text ?? string.Empty;
        authService.SeatRequestStatus.PropertyChanged += statusChanged;
        dialogPanel.TrackDispose(() => authService.SeatRequestStatus.PropertyChanged -= statusChanged);

        dialogPanel.AddChild(status);
        dialogPanel.AddVerticalSpace(Settings.SpaceHalf);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = Settings.ContentSpacing,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        if (canRequest)
        {
            Button requestButton = CreateButton(RequestButtonText(authService));

            // Mirror the button label from the binding directly.
            PropertyChangedEventHandler activeChanged = (_, _) =>
                requestButton.Text = RequestButtonText(authService);
            authService.IsSeatRequestActive.PropertyChanged += activeChanged;
            dialogPanel.TrackDispose(() => authService.IsSeatRequestActive.PropertyChanged -= activeChanged);

            // The click reads IsSeatRequestActive at that moment, so the same button starts a
            // request when idle and cancels a running one. Its label is updated separately by
            // activeChanged.
            requestButton.Clicked.Subscribe(_ =>
            {
                if (!authService.IsSeatRequestActive.Active)
                    authService.StartSeatRequestAsync();
                else
                    authService.CancelSeatRequestAsync();
            });
            buttonRow.AddChild(requestButton);
        }
        else
        {
            Button recheckButton = CreateButton("Check again");
            recheckButton.Clicked.Subscribe(_ => authService.RecheckSeatAsync());
            buttonRow.AddChild(recheckButton);
        }

        dialogPanel.AddChild(buttonRow);

        var logoutButton = new Button("Log out", null)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            OffColor = SkiaSharp.SKColors.Transparent,
            Font = LabelFont.Default,
            Padding = new Padding(5),
        };
        // Logging out is left to the caller; this dialog does not touch authService for it.
        logoutButton.Clicked.Subscribe(_ => onLogout());
        dialogPanel.AddChild(logoutButton);

        return dialogPanel;
    }

    // Re-labels as Cancel while a request is running.
    private static string RequestButtonText(IAuthService authService) =>
        authService.IsSeatRequestActive.Active ? "Cancel request" : "Request license";

    private static Button CreateButton(string text)
    {
        return new Button(text, null)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = 28,
            CornerRadius = 4,
            Font = LabelFont.ControlSmallBold,
        };
    }

    /// <summary>
    /// Checks in order. Locked gets a fixed organization message. Otherwise the holder's name is
    /// used, or "another computer" if it is blank, and an online holder gives "In use on name." An
    /// offline holder gets last-seen and auto-release times only when both timestamps exist. If
    /// either is missing, seat.Message is used, or a plain offline note when that is blank too.
    /// </summary>
    private static string Describe(SeatState seat)
    {
        if (seat.Block == SeatBlock.Locked)
            return "No free seat in your organization. Your administrator decides which device keeps one.";

        string name = string.IsNullOrWhiteSpace(seat.HolderDevice) ? "another computer" : seat.HolderDevice;
        if (seat.HolderOnline)
            return $"In use on {name}.";

        string lastSeen = FormatLastSeen(seat.HolderLastSeenUtc);
        string autoRelease = FormatAutoRelease(seat.AutoReleaseUtc);
        if (lastSeen == null || autoRelease == null)
            return string.IsNullOrWhiteSpace(seat.Message) ? $"In use on {name} (offline)." : seat.Message;

        return $"In use on {name} (offline since {lastSeen}). Auto-release {autoRelease}, or earlier if released there.";
    }

    private static string FormatLastSeen(DateTime? utc)
    {
        if (utc == null)
            return null;
        DateTime local = utc.Value.ToLocalTime();
        // A holder last seen earlier today shows as a 24-hour time such as "14:05". Any earlier
        // day shows as an English weekday name such as "Monday", whatever the number of days
        // since.
        return local.Date == DateTime.Now.Date
            ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("dddd", CultureInfo.InvariantCulture);
    }

    private static string FormatAutoRelease(DateTime? utc)
    {
        if (utc == null)
            return null;
        DateTime local = utc.GetValueOrDefault().ToLocalTime();
        // Formats as day number, abbreviated English month and 24-hour time, for example "5 Mar
        // 09:30", with no year.
        return local.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
    }
}
