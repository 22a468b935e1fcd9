/*
 * Builds two dialog bodies for tabs that can't be used. One reports an organization block and
 * names the feature. The other reports a used-up daily quota, says when it resets, and offers a
 * button that opens the product website. Both start from the base dialog panel and only add
 * children; the only code that runs after building is the button's click handler.
 */
using System.Diagnostics;
using System.Globalization;
using syrarix.Data;
using syrarix.UI.Controls;
using syrarix.UI.Core;

namespace syrarix.UI;

public static class QuotaOverlay
{
    /// <summary>Shown when an organization policy hard-denies personalization on a tab.</summary>
    public const string OrganizationBlockedTitle = "Blocked by your organization";

    /// <summary>
    /// The name is inserted unchanged, and a null name interpolates as an empty string.
    /// </summary>
    public static string OrganizationBlockedMessage(string name) =>
        $"Your organization has restricted access to {name}. Contact your organization administrator to request access.";

    public static Control BuildOrganizationBlocked(string featureName)
    {
        StackPanel dialogPanel = DialogHelpers.CreateBaseDialogPanel();
        dialogPanel.AddChild(new Label(OrganizationBlockedTitle)
        {
            Font = LabelFont.ControlMediumBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Alignment = TextAlignment.Center
        });
        dialogPanel.AddChild(new TextBlock(OrganizationBlockedMessage(featureName))
        {
            Font = LabelFont.Default,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            LineHeightMultiplier = 1.3f
        });
        return dialogPanel;
    }

    /// <summary>
    /// dailyLimitDate is optional; without it the message falls back to a fixed relative phrase.
    /// </summary>
    public static Control Build(DateTime? dailyLimitDate)
    {
        StackPanel dialogPanel = DialogHelpers.CreateBaseDialogPanel();

        Icon icon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Auth_Limit_Reached.svg");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.FixedHeight = 48;
        icon.FixedWidth = 48;
        icon.TintColor = StyleManager.GetColor(ColorKey.DialogStarPink);

        var title = new Label("Daily Limit Reached")
        {
            Font = LabelFont.ControlMediumBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Alignment = TextAlignment.Center
        };

        var resetText = "in 24 hours";

        if (dailyLimitDate != null)
        {
            // ToLocalTime treats a value of Kind Unspecified as UTC and returns a Local value
            // unchanged.
            DateTime localValue = dailyLimitDate.Value.ToLocalTime();
            DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;
            // The patterns come from the user's culture, but month and AM/PM names are formatted
            // with the invariant culture. Under en-US, "MMMM d" and "h:mm tt" therefore give
            // English text such as "March 5" and "3:00 PM".
            var monthDay = localValue.ToString(format.MonthDayPattern, CultureInfo.InvariantCulture);
            var time = localValue.ToString(format.ShortTimePattern, CultureInfo.InvariantCulture);
            resetText = $"on {monthDay} at {time}";
        }

        var message = new TextBlock($"Your quota resets {resetText}")
        {
            Font = LabelFont.Default,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            LineHeightMultiplier = 1.3f
        };

        var renewButton = new Button("Renew License", null)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = 40,
            CornerRadius = 6,
            Font = LabelFont.ControlSmallBold
        };

        // Opens the site through the shell's default handler; any exception from starting the
        // process is caught and ignored.
        renewButton.Clicked.Subscribe(_ =>
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://syrarix.com",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        });

        dialogPanel.AddChild(icon);
        dialogPanel.AddChild(title);
        dialogPanel.AddChild(message);
        dialogPanel.AddVerticalSpace(Settings.SpaceSingle);
        dialogPanel.AddChild(renewButton);

        return dialogPanel;
    }
}
