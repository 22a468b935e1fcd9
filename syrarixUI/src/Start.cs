/*
 * Builds the Start page as one control tree: a site setup form on top and, when an auth service is
 * given, an account footer below it. The setup form keeps its choices in local variables and
 * bindings captured by closures. These are the address, outline, extent, north and projection,
 * plus a Skip/Import/Local choice and any local files for each context layer. The import button
 * turns them into SiteContextImportOptions for the start handler. Handlers attached to global or
 * service bindings are detached through TrackDispose on the control that owns them. Setting
 * ProjectSetupComplete after a successful import flips the page's viewport mode through Build's
 * own listener.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Core.Geolocation;
using syrarix.Core.GIS;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI
{
    /// <summary>
    /// Stateless entry point: every piece of per-page state lives in closures or small private
    /// controls created by Build, so each Build call yields an independent page.
    /// </summary>
    public static class Start
    {
        /// <summary>
        /// Builds the site setup content and the optional user footer, then ties the viewport mode
        /// to globalSettings.ProjectSetupComplete. The mode is applied once before returning and
        /// again on each change of that flag. Optional arguments may be null: a missing logger is
        /// replaced, a missing insights callback becomes a no-op, and a missing auth service drops
        /// the footer entirely.
        /// </summary>
        public static Control Build(
            IGlobalSettings globalSettings,
            IGeocodingService geocoder,
            IStartHandler startHandler,
            IUsageLogger? usageLogger = null,
            Action? onOpenInsightsFlyout = null,
            IAuthService? authService = null,
            Action? onLogout = null,
            IAppUpdateService? appUpdateService = null)
        {
            // Substituting the null logger here lets every helper below call Log without its own
            // null check.
            var analytics = usageLogger ?? NullUsageLogger.Instance;
            var page = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Padding(0)
            }.WithDocumentationModule("start");

            // The lambda wraps the optional insights callback with a null-conditional call, so
            // BuildSiteSetup can invoke showInsights unconditionally.
            var setupContent = BuildSiteSetup(globalSettings, geocoder, startHandler, () => onOpenInsightsFlyout?.Invoke(), analytics);
            // Only changes of the Active property matter; other property notifications from the
            // binding are ignored.
            PropertyChangedEventHandler setupCompleteChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(Data.BooleanBinding.Active))
                    ApplySetupMode();
            };
            globalSettings.ProjectSetupComplete.PropertyChanged += setupCompleteChangedHandler;
            // Without this detach, the long-lived global binding would keep a reference to the
            // handler and through it to the page after the page is disposed.
            page.TrackDispose(() => globalSettings.ProjectSetupComplete.PropertyChanged -= setupCompleteChangedHandler);
            page.AddHeader(Strings.Start_Label.ToUpperInvariant())
                .AddVerticalSpace(Settings.SpaceDouble);
            page.AddChild(setupContent);

            // BuildUserInfo returns null when authService is null, and in that case the page has
            // no footer.
            var userInfo = BuildUserInfo(authService, onLogout, analytics, appUpdateService);
            if (userInfo != null)
                page.AddChild(userInfo);

            // The handler above only reacts to later changes, so the current flag is applied once
            // here to put the viewport into the matching mode from the start.
            ApplySetupMode();
            return page;

            // When setup is complete, site selection and the viewport map are switched off.
            // Otherwise, the main view is hidden, site selection is switched on, the setup display
            // mode is ensured and the import preview is shown. Because this also runs during
            // Build, opening the page before setup is complete immediately triggers
            // ShowSiteImportPreview.
            void ApplySetupMode()
            {
                if (globalSettings.ProjectSetupComplete.Active)
                {
                    globalSettings.SiteSelectionModeActive.Active = false;
                    globalSettings.DisplayViewportMap.Active = false;
                }
                else
                {
                    globalSettings.DisplaySyrarixView.Active = false;
                    globalSettings.SiteSelectionModeActive.Active = true;
                    globalSettings.EnsureSiteSetupViewportDisplayMode(false);
                    startHandler.ShowSiteImportPreview();
                }
            }
        }

        /// <summary>
        /// Returns null without an auth service; otherwise builds a footer with a two-line text
        /// column (account summary, then license validity plus update status and an optional Update
        /// button) next to a login icon. This sits inside a clickable AccountActionsPanel, which is
        /// right-aligned by a RightAlignedControlHost. Handlers on the auth and update bindings
        /// refresh the text and re-measure widths, and all of them are detached when the footer is
        /// disposed.
        /// </summary>
        private static Control? BuildUserInfo(IAuthService? authService, Action? onLogout, IUsageLogger usageLogger, IAppUpdateService? appUpdateService)
        {
            if (authService == null)
                return null;

            // Reads the binding on each call, so visibility checks always use the current login
            // state rather than a captured value.
            bool IsLoggedIn() => authService.IsLoggedIn.Active;

            // Starts visible only for a logged-in user; UpdateVisibility keeps this in step with
            // later login and logout.
            var footer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Fill,
                VerticalAlignment = VerticalAlignment.Bottom,
                Visible = IsLoggedIn()
            };

            // The 20-unit size is the same figure MeasureTextColumnWidth reserves as
            // indicatorWidth, so the measured row width matches the icon actually placed.
            var loginIcon = CreateUserInfoIcon("syrarix.UI.Core.Icons.Auth_Login.svg", 20f);
            // These two bindings feed the labels; RefreshSummaries is their only writer in this
            // method.
            var accountSummary = new StringBinding();
            var detailSummary = new StringBinding();
            var emailLabel = new Label(accountSummary)
            {
                HorizontalAlignment = Core.HorizontalAlignment.Fill,
                Alignment = TextAlignment.Right,
                Font = LabelFont.EightPoint,
                IsEditable = false,
                FixedHeight = 16
            };
            var licenseLabel = new Label(detailSummary)
            {
                HorizontalAlignment = Core.HorizontalAlignment.Fill,
                Alignment = TextAlignment.Right,
                Font = LabelFont.Standard,
                IsEditable = false,
                FixedHeight = 16
            };

            // The button exists only when an update service is supplied, and it starts hidden;
            // RefreshUpdateStatus decides when it appears.
            Button? updateButton = null;
            if (appUpdateService != null)
            {
                updateButton = new Button("Update", null)
                {
                    FixedWidth = 56f,
                    FixedHeight = 16f,
                    Font = LabelFont.EightPoint,
                    Padding = new Padding(6f, 1f),
                    HorizontalAlignment = Core.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visible = false
                };
                // Clicks during a running update are ignored. Otherwise the click is logged and
                // the update is started, and its progress is reflected back through the IsUpdating
                // and related bindings watched below.
                updateButton.Clicked.Subscribe(_ =>
                {
                    if (appUpdateService.IsUpdating.Active)
                        return;

                    usageLogger.Log("Start_UpdateSyrarix");
                    appUpdateService.StartUpdateAsync();
                });
            }

            // The license label and the Update button share one right-aligned row. The 6-unit
            // spacing here and the button's 56-unit width together give the 62 units reserved by
            // GetIdentityExtraWidth.
            var detailRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6f,
                FixedHeight = 16,
                HorizontalAlignment = Core.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                ChildAlignment = LayoutAlignment.Right
            };
            detailRow.AddChild(licenseLabel);
            if (updateButton != null)
                detailRow.AddChild(updateButton);

            // Picks one status phrase by priority: updating, then checking, then update available,
            // then a failed status, then up to date. The prefix is the current version, or the
            // word Version when that is blank. Example: version 1.4 while checking gives "1.4
            // checking"; if an update is available with a blank latest version, it gives "Update
            // available". Without a service, the result is empty and RefreshSummaries leaves it
            // out.
            string GetUpdateStatusSuffix()
            {
                if (appUpdateService == null)
                    return string.Empty;

                var version = appUpdateService.CurrentVersion.Text ?? string.Empty;
                var prefix = string.IsNullOrWhiteSpace(version) ? "Version" : version;
                if (appUpdateService.IsUpdating.Active)
                    return $"{prefix} updating";
                if (appUpdateService.IsChecking.Active)
                    return $"{prefix} checking";
                if (appUpdateService.IsUpdateAvailable.Active)
                {
                    var latest = appUpdateService.LatestVersion.Text ?? string.Empty;
                    return string.IsNullOrWhiteSpace(latest) ? "Update available" : $"{latest} available";
                }

                // A status text that starts with "Could not" (case-insensitive) counts as a failed
                // check; any other status text falls through to "up to date".
                if ((appUpdateService.StatusText.Text ?? string.Empty).StartsWith("Could not", StringComparison.OrdinalIgnoreCase))
                    return $"{prefix} status unavailable";

                return $"{prefix} up to date";
            }

            // Rebuilds both summary lines by joining only the non-blank parts with " | ". Example:
            // license type Pro with a blank email gives just "Pro", and a validity value V with an
            // up-to-date version 1.4 gives "Valid until V | 1.4 up to date". When every part is
            // blank, the line becomes an empty string.
            void RefreshSummaries()
            {
                var licenseType = authService.LicenseType.Text ?? string.Empty;
                var email = authService.UserEmail.Text ?? string.Empty;
                var accountParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(licenseType))
                    accountParts.Add(licenseType);
                if (!string.IsNullOrWhiteSpace(email))
                    accountParts.Add(email);
                accountSummary.Text = string.Join(" | ", accountParts);

                var licenseValidUntil = authService.LicenseValidUntil.Text ?? string.Empty;
                var updateSuffix = GetUpdateStatusSuffix();
                var licenseParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(licenseValidUntil))
                    licenseParts.Add("Valid until " + licenseValidUntil);
                if (!string.IsNullOrWhiteSpace(updateSuffix))
                    licenseParts.Add(updateSuffix);
                detailSummary.Text = string.Join(" | ", licenseParts);
            }

            // Reserves the button's 56 units plus the row's 6-unit spacing only while the button
            // is shown, so the license text can use the full width when there is no button.
            float GetIdentityExtraWidth()
            {
                return updateButton?.Visible == true ? 62f : 0f;
            }

            // The text column must fit the wider of the two lines, counting the button as part of
            // the second line, plus a 2-unit margin, rounded up. Example: email text 150.3 wide
            // and detail text 100 wide with the button visible gives max(150.3, 162) + 2 = 164.
            float GetMeasuredTextWidth()
            {
                var email = accountSummary.Text ?? string.Empty;
                var detail = detailSummary.Text ?? string.Empty;
                var extraWidth = GetIdentityExtraWidth();
                var detailWidth = licenseLabel.MeasureTextWidth(detail) + extraWidth;
                return (float)Math.Ceiling(Math.Max(emailLabel.MeasureTextWidth(email), detailWidth) + 2f);
            }

            // Logs the action, then opens the dashboard; any exception from the auth service is
            // swallowed, so the dropdown action never surfaces a failure.
            async Task OpenDashboardAsync()
            {
                usageLogger.Log("Start_OpenAnalyticsDashboard");
                try
                {
                    await authService.OpenAnalyticsDashboardAsync();
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            // A supplied onLogout callback replaces authService.Logout rather than running
            // alongside it; only one of the two is called.
            void Logout()
            {
                usageLogger.Log("Start_Logout");
                if (onLogout != null)
                {
                    onLogout();
                    return;
                }

                authService.Logout();
            }

            // The summaries must be filled before measuring, because both widths below are derived
            // from the label text.
            RefreshSummaries();
            float textWidth = GetMeasuredTextWidth();
            // The outer identity width adds fixed room for the gap, the icon and the row padding.
            // Example: a text width of 164 gives 164 + 9 + 20 + 12 = 205.
            float identityWidth = MeasureTextColumnWidth(textWidth);

            var textColumn = new StackPanel
            {
                Orientation = Orientation.Vertical,
                FixedWidth = textWidth,
                Spacing = 0f,
                HorizontalAlignment = Core.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                ChildAlignment = LayoutAlignment.Right
            };

            // Pushes the current textWidth to every fixed-width piece of the text column. The
            // license label is made narrower by the button allowance so the label and button
            // together fit in the detail row, and it is clamped at zero so a very narrow text
            // width never gives a negative size.
            void ApplyTextWidth()
            {
                emailLabel.FixedWidth = textWidth;
                detailRow.FixedWidth = textWidth;
                licenseLabel.FixedWidth = Math.Max(0f, textWidth - GetIdentityExtraWidth());
                textColumn.FixedWidth = textWidth;
            }

            textColumn.AddChild(emailLabel);
            textColumn.AddChild(detailRow);
            ApplyTextWidth();

            // Height 32 and gap 9 must stay in sync with the 32 passed to the panel and host below
            // and with indicatorGap in MeasureTextColumnWidth.
            var identityRow = CreateUserInfoRow(textColumn, loginIcon, identityWidth, 32f, gap: 9f);

            // The panel takes the identity row as its clickable face, with the dashboard and
            // logout actions for its dropdown. Its tooltip is anchored top-right, shifted up by
            // half a spacing unit, with a 900 delay argument.
            var accountPanel = new AccountActionsPanel(identityRow, identityWidth, 32f, OpenDashboardAsync, Logout)
            {
                HorizontalAlignment = Core.HorizontalAlignment.Right
            }.WithTooltip(
                Strings.AccountActions_Tooltip,
                () => TooltipFactory.CreateWrappedTextContent(Strings.AccountActions_Tooltip_Extended),
                Anchor.TopRight,
                new SizeF(0, -Settings.SpaceHalf),
                null,
                900);

            // Wrapping the panel lets the footer stretch to full width while the account control
            // keeps its measured width at the right edge.
            var accountHost = new RightAlignedControlHost(accountPanel, identityWidth, 32f);

            if (appUpdateService != null)
            {
                // One handler serves both the boolean and the string bindings of the update
                // service, filtering on the two property names they raise.
                void OnUpdateStatusChanged(object? _, PropertyChangedEventArgs e)
                {
                    if (e.PropertyName == nameof(BooleanBinding.Active) || e.PropertyName == nameof(StringBinding.Text))
                        RefreshUpdateStatus();
                }

                // The handler is stored in a variable so the exact same delegate instance can be
                // removed again on dispose.
                PropertyChangedEventHandler updateStatusChangedHandler = OnUpdateStatusChanged;
                appUpdateService.StatusText.PropertyChanged += updateStatusChangedHandler;
                appUpdateService.CurrentVersion.PropertyChanged += updateStatusChangedHandler;
                appUpdateService.LatestVersion.PropertyChanged += updateStatusChangedHandler;
                appUpdateService.IsChecking.PropertyChanged += updateStatusChangedHandler;
                appUpdateService.IsUpdateAvailable.PropertyChanged += updateStatusChangedHandler;
                appUpdateService.IsUpdating.PropertyChanged += updateStatusChangedHandler;
                // All six subscriptions are removed together when the footer is disposed,
                // mirroring the six additions above.
                footer.TrackDispose(() =>
                {
                    appUpdateService.StatusText.PropertyChanged -= updateStatusChangedHandler;
                    appUpdateService.CurrentVersion.PropertyChanged -= updateStatusChangedHandler;
                    appUpdateService.LatestVersion.PropertyChanged -= updateStatusChangedHandler;
                    appUpdateService.IsChecking.PropertyChanged -= updateStatusChangedHandler;
                    appUpdateService.IsUpdateAvailable.PropertyChanged -= updateStatusChangedHandler;
                    appUpdateService.IsUpdating.PropertyChanged -= updateStatusChangedHandler;
                });

                // The status is rendered once from the current values; the update check then runs
                // without being awaited, and its results arrive through the handlers attached
                // above.
                RefreshUpdateStatus();
                _ = appUpdateService.CheckForUpdatesAsync();
            }

            footer.AddVerticalSpace(Settings.SpaceDouble);
            footer.AddChild(accountHost);

            // Login state changes only toggle footer visibility; they do not re-measure the text.
            PropertyChangedEventHandler visibilityChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active))
                    return;

                UpdateVisibility();
            };
            // Changes to email, license type or validity rebuild the summaries and then
            // re-measure, since the text width may have changed.
            PropertyChangedEventHandler identityChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(StringBinding.Text))
                    return;

                RefreshSummaries();
                UpdateUserInfoLayout();
            };
            authService.IsLoggedIn.PropertyChanged += visibilityChangedHandler;
            footer.TrackDispose(() => authService.IsLoggedIn.PropertyChanged -= visibilityChangedHandler);

            authService.UserEmail.PropertyChanged += identityChangedHandler;
            authService.LicenseType.PropertyChanged += identityChangedHandler;
            authService.LicenseValidUntil.PropertyChanged += identityChangedHandler;
            footer.TrackDispose(() =>
            {
                authService.UserEmail.PropertyChanged -= identityChangedHandler;
                authService.LicenseType.PropertyChanged -= identityChangedHandler;
                authService.LicenseValidUntil.PropertyChanged -= identityChangedHandler;
            });

            // Only changes to the icon color key affect the footer; the login icon is re-tinted
            // with the newly resolved color.
            Action<ColorKey> colorChangedHandler = key =>
            {
                if (key == ColorKey.Icon)
                {
                    var newColor = StyleManager.GetColor(ColorKey.Icon);
                    loginIcon.TintColor = newColor;
                }
            };

            // StyleManager.ColorChanged is a static event, so without the detach on dispose it
            // would keep the footer and icon reachable.
            StyleManager.ColorChanged += colorChangedHandler;
            footer.TrackDispose(() => StyleManager.ColorChanged -= colorChangedHandler);

            return footer;

            // Changing visibility alters the footer's size, so a layout pass is requested and the
            // footer is marked for redraw.
            void UpdateVisibility()
            {
                footer.Visible = IsLoggedIn();
                footer.NeedsLayout?.Invoke();
                footer.MarkDirty();
            }

            // Only reachable when appUpdateService is non-null, because its only callers sit
            // inside that branch; in that case updateButton was created too, which is why both are
            // dereferenced with the null-forgiving operator. The button shows only when an update
            // is available and no check or update is running.
            void RefreshUpdateStatus()
            {
                updateButton!.Visible = appUpdateService!.IsUpdateAvailable.Active && !appUpdateService.IsChecking.Active && !appUpdateService.IsUpdating.Active;
                RefreshSummaries();
                UpdateUserInfoLayout();
                detailRow.NeedsLayout?.Invoke();
                detailRow.MarkDirty();
                footer.NeedsLayout?.Invoke();
                footer.MarkDirty();
            }

            // Re-measures after a text change and returns early when the new outer width differs
            // by less than half a unit, so identical text does not cause relayout. Otherwise the
            // new widths are pushed in order to the text column, identity row, account panel and
            // host, and then the footer is laid out again.
            void UpdateUserInfoLayout()
            {
                var measuredTextWidth = GetMeasuredTextWidth();
                var measuredIdentityWidth = MeasureTextColumnWidth(measuredTextWidth);
                if (Math.Abs(measuredIdentityWidth - identityWidth) < 0.5f)
                    return;

                textWidth = measuredTextWidth;
                identityWidth = measuredIdentityWidth;
                ApplyTextWidth();
                identityRow.FixedWidth = identityWidth;
                accountPanel.SetContentWidth(identityWidth);
                accountHost.SetContentSize(identityWidth, 32f);
                footer.NeedsLayout?.Invoke();
                footer.MarkDirty();
            }
        }

        /// <summary>
        /// Loads an embedded SVG icon, fixes it to a square of the given size, centers it, and
        /// tints it with the current icon color; later re-tinting is handled by the footer's color
        /// handler.
        /// </summary>
        private static Icon CreateUserInfoIcon(string resourceName, float size)
        {
            var icon = Icon.FromEmbeddedResource(resourceName);
            icon.FixedWidth = size;
            icon.FixedHeight = size;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.HorizontalAlignment = Core.HorizontalAlignment.Center;
            icon.TintColor = StyleManager.GetColor(ColorKey.Icon);
            return icon;
        }

        /// <summary>
        /// Lays out text then icon from the right inside a fixed box with 6 units of horizontal
        /// padding on each side, which is the 12 units MeasureTextColumnWidth adds on top of gap
        /// and icon.
        /// </summary>
        private static StackPanel CreateUserInfoRow(Control textContent, Icon icon, float width, float height, float gap)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = gap,
                Padding = new Padding(6f, 0f),
                FixedWidth = width,
                FixedHeight = height,
                HorizontalAlignment = Core.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                ChildAlignment = LayoutAlignment.Right
            };

            row.AddChild(textContent);
            row.AddChild(icon);
            return row;
        }

        /// <summary>
        /// Adds the fixed room the identity row needs beyond its text: a 9-unit gap, a 20-unit icon
        /// and 12 more units, which equal the row's 6-unit left and right padding. Example: text
        /// 164 gives 205, so a row created with this width exactly holds text, gap, icon and
        /// padding.
        /// </summary>
        private static float MeasureTextColumnWidth(float textWidth)
        {
            const float indicatorGap = 9f;
            const float indicatorWidth = 20f;
            const float indicatorAsymmetry = 12f;
            return textWidth + indicatorGap + indicatorWidth + indicatorAsymmetry;
        }

        /// <summary>
        /// Takes the full available width but places its single child at a fixed size against the
        /// right edge; only the child's rectangle is hit-testable.
        /// </summary>
        private sealed class RightAlignedControlHost : Panel
        {
            /// <summary>
            /// Held separately from the child collection so Measure, Arrange and HitTest can
            /// address the hosted control directly.
            /// </summary>
            private readonly Control _content;
            private float _width;
            private float _height;

            public RightAlignedControlHost(Control content, float width, float height)
            {
                _content = content;
                _width = width;
                _height = height;
                FixedHeight = height;
                HorizontalAlignment = Core.HorizontalAlignment.Fill;
                AddChild(_content);
            }

            /// <summary>
            /// Ignores changes under half a unit in both dimensions. Otherwise it stores the new
            /// size, updates the fixed height, and asks for layout and redraw.
            /// </summary>
            public void SetContentSize(float width, float height)
            {
                if (Math.Abs(_width - width) < 0.5f && Math.Abs(_height - height) < 0.5f)
                    return;

                _width = width;
                _height = height;
                FixedHeight = height;
                NeedsLayout?.Invoke();
                MarkDirty();
            }

            /// <summary>
            /// A hidden host reserves no space. Otherwise the child is measured at exactly the
            /// stored size, and the host asks for the whole finite available width but never less
            /// than the child. Example: available 300 and width 205 give 300; an infinite available
            /// width gives 205.
            /// </summary>
            public override void Measure(SizeF availableSize)
            {
                if (!Visible)
                {
                    DesiredSize = SizeF.Empty;
                    return;
                }

                _content.Measure(new SizeF(_width, _height));
                var measuredWidth = float.IsInfinity(availableSize.Width) ? _width : Math.Max(_width, availableSize.Width);
                DesiredSize = new SizeF(measuredWidth, _height);
            }

            /// <summary>
            /// The child is placed flush right at the top. Example: bounds 300 wide and a child 205
            /// wide put the child at x = 95; when the host is narrower than the child, x stays 0
            /// and the child extends past the right edge.
            /// </summary>
            public override void Arrange(RectangleF finalRect)
            {
                Bounds = finalRect;
                _content.Arrange(new RectangleF(
                    Math.Max(0f, Bounds.Width - _width),
                    0f,
                    _width,
                    _height));
            }

            /// <summary>
            /// Returns the child only for points inside both the host bounds and the child's
            /// arranged rectangle, so empty space to the left of the account control yields null
            /// instead of the child.
            /// </summary>
            protected override Control? HitTest(PointF localPoint)
            {
                if (!Visible)
                    return null;

                if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
                    return null;

                if (localPoint.X < _content.Bounds.Left || localPoint.X >= _content.Bounds.Right ||
                    localPoint.Y < _content.Bounds.Top || localPoint.Y >= _content.Bounds.Bottom)
                    return null;

                return _content;
            }
        }

        /// <summary>
        /// A focusable clickable surface around the identity row that opens a dropdown with
        /// dashboard and logout actions. A left click toggles the dropdown, Escape closes it,
        /// losing focus closes it after a short delay, and picking an action closes it before
        /// running the action.
        /// </summary>
        private sealed class AccountActionsPanel : Panel
        {
            /// <summary>
            /// Extra horizontal room added to the measured dropdown width beyond the label text and
            /// paddings.
            /// </summary>
            private const float DropDownTextMargin = 8f;

            private readonly Control _identityContent;
            private readonly Func<Task> _openDashboard;
            private readonly Action _logout;
            private readonly float _height;
            private float _contentWidth;
            /// <summary>
            /// Controls the pending delayed hide after focus loss; replacing or cancelling it stops
            /// an earlier hide that has not run yet.
            /// </summary>
            private CancellationTokenSource? _focusLossCts;

            /// <summary>
            /// The minimum width passed in serves as both the panel's fixed width and the initial
            /// dropdown minimum; the dropdown content is created on demand through
            /// CreateDropDownContent.
            /// </summary>
            public AccountActionsPanel(Control identityContent, float minWidth, float height, Func<Task> openDashboard, Action logout)
            {
                _identityContent = identityContent;
                _openDashboard = openDashboard;
                _logout = logout;
                _height = height;
                _contentWidth = minWidth;

                FixedWidth = minWidth;
                FixedHeight = height;
                HorizontalAlignment = Core.HorizontalAlignment.Right;
                DropDownContentFactory = CreateDropDownContent;
                DropDownAnchor = Anchor.TopLeft;
                DropDownMinWidth = minWidth;
                DropDownOffset = new SizeF(0, Settings.SpaceHalf);

                AddChild(_identityContent);
            }

            /// <summary>
            /// Ignores changes under half a unit. Otherwise it resizes the panel and the dropdown
            /// minimum together and requests layout and redraw.
            /// </summary>
            public void SetContentWidth(float width)
            {
                if (Math.Abs(_contentWidth - width) < 0.5f)
                    return;

                _contentWidth = width;
                FixedWidth = width;
                DropDownMinWidth = width;
                NeedsLayout?.Invoke();
                MarkDirty();
            }

            /// <summary>
            /// The overrides below opt the panel into mouse click, mouse down and key events and
            /// make it focusable; the Escape and focus-loss handling depends on these.
            /// </summary>
            protected override bool HandlesMouseClick => true;

            protected override bool HandlesMouseDown => true;

            protected override bool HandlesKeyDown => true;

            public override bool CanFocus => true;

            /// <summary>
            /// The panel ignores the available size; its desired size is always the stored content
            /// width and height, or empty when hidden.
            /// </summary>
            public override void Measure(SizeF availableSize)
            {
                if (!Visible)
                {
                    DesiredSize = SizeF.Empty;
                    return;
                }

                _identityContent.Measure(new SizeF(_contentWidth, _height));
                DesiredSize = new SizeF(_contentWidth, _height);
            }

            /// <summary>
            /// The identity row always fills the panel's stored content rectangle from its own
            /// origin, whatever size the parent gives.
            /// </summary>
            public override void Arrange(RectangleF finalRect)
            {
                Bounds = finalRect;
                _identityContent.Arrange(new RectangleF(0, 0, _contentWidth, _height));
            }

            /// <summary>
            /// Taking focus on press is what later lets OnLostFocus close the dropdown when the
            /// user clicks elsewhere.
            /// </summary>
            protected override void OnMouseDown(MouseEvent e)
            {
                SetFocus();
                base.OnMouseDown(e);
            }

            /// <summary>
            /// Reacts only to an unhandled left click: the tooltip is hidden before the dropdown
            /// toggles, and the event is marked handled.
            /// </summary>
            protected override void OnMouseClick(MouseEvent e)
            {
                if (e.Button != MouseButton.Left || e.Handled)
                    return;

                HideTooltip();
                ToggleDropDown();
                e.Handled = true;
            }

            /// <summary>
            /// The base handler runs first; Escape is then consumed only while the dropdown is
            /// shown, so it stays available to others otherwise.
            /// </summary>
            protected override void OnKeyDown(KeyEvent e)
            {
                base.OnKeyDown(e);
                if (e.Key == ControlKey.Escape && _isDropDownVisible)
                {
                    HideDropDown();
                    e.Handled = true;
                }
            }

            /// <summary>
            /// Rather than hiding at once, this schedules a hide 100 ms later and cancels any
            /// earlier pending one. A cancelled delay still runs the continuation, which then
            /// returns on IsCanceled. TaskScheduler.FromCurrentSynchronizationContext requires a
            /// synchronization context on the calling thread, and the continuation runs on that
            /// context.
            /// </summary>
            protected override void OnLostFocus()
            {
                base.OnLostFocus();

                _focusLossCts?.Cancel();
                _focusLossCts = new CancellationTokenSource();
                var token = _focusLossCts.Token;

                Task.Delay(100, token).ContinueWith(t =>
                {
                    if (t.IsCanceled) return;
                    HideDropDown();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }

            /// <summary>
            /// The tooltip anchors to the panel's full local rectangle, starting at its own origin
            /// rather than at its position in the parent.
            /// </summary>
            protected override RectangleF GetTooltipAnchorBounds()
            {
                return new RectangleF(0, 0, Bounds.Width, Bounds.Height);
            }

            /// <summary>
            /// Builds the two action rows, then sizes the dropdown to the widest label text plus
            /// that row's padding, the content padding and the margin, rounded up. Example: labels
            /// 60 and 45 wide with 6+6 row padding give 72; adding 4+4 and 8 gives 88. This also
            /// overwrites DropDownMinWidth, so the most recent of this and SetContentWidth wins.
            /// </summary>
            private Control CreateDropDownContent()
            {
                var content = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 2f,
                    Padding = new Padding(4f)
                };

                // The dashboard delegate returns a Task while the row expects an Action, so the
                // lambda discards the task; failures are already swallowed inside
                // OpenDashboardAsync.
                content.AddChild(CreateDropDownActionRow(Strings.Dashboard_Label, () => _openDashboard()));
                content.AddChild(CreateDropDownActionRow(Strings.Logout_Label, _logout));

                float measuredWidth = 0f;
                // Only StackPanel children whose first child is a Label add to the measured width;
                // both rows created above have that shape.
                foreach (var row in content.Children.OfType<StackPanel>())
                {
                    if (row.Children.FirstOrDefault() is Label label)
                    {
                        measuredWidth = Math.Max(
                            measuredWidth,
                            label.MeasureTextWidth(label.Text ?? string.Empty) + row.Padding.Left + row.Padding.Right);
                    }
                }

                var panelWidth = (float)Math.Ceiling(measuredWidth + content.Padding.Left + content.Padding.Right + DropDownTextMargin);
                content.FixedWidth = panelWidth;
                DropDownMinWidth = panelWidth;

                return new DropDownPanel(content)
                {
                    AnimateResizing = false
                };
            }

            /// <summary>
            /// Creates a right-aligned label row with a hover highlight. The hover color is read
            /// once here, so the row keeps it while it exists. A click is marked handled, closes
            /// the dropdown, and then runs the action.
            /// </summary>
            private StackPanel CreateDropDownActionRow(string text, Action action)
            {
                var hoverColor = StyleManager.GetColor(ColorKey.Hover);
                var normalColor = SKColors.Transparent;

                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Padding = new Padding(6f, 4f),
                    CornerRadius = 2f,
                    BackgroundColor = normalColor,
                    HorizontalAlignment = Core.HorizontalAlignment.Fill,
                    ChildAlignment = LayoutAlignment.Right
                };

                row.AddChild(new Label(text)
                {
                    HorizontalAlignment = Core.HorizontalAlignment.Fill,
                    VerticalAlignment = VerticalAlignment.Center,
                    Alignment = TextAlignment.Right,
                    Font = LabelFont.Small,
                    IsEditable = false
                });

                row.MouseEnter.Subscribe(_ =>
                {
                    row.BackgroundColor = hoverColor;
                });

                row.MouseLeave.Subscribe(_ =>
                {
                    row.BackgroundColor = normalColor;
                });

                row.MouseClick.Subscribe(e =>
                {
                    e.Handled = true;
                    HideDropDown();
                    action();
                });

                return row;
            }

            /// <summary>
            /// Cancelling first stops a scheduled focus-loss hide from calling HideDropDown after
            /// the panel is gone; the source is then disposed and cleared before base disposal.
            /// </summary>
            public override void Dispose()
            {
                _focusLossCts?.Cancel();
                _focusLossCts?.Dispose();
                _focusLossCts = null;
                base.Dispose();
            }

            /// <summary>
            /// Points outside the panel's own bounds, or any point while hidden, are rejected
            /// before the base lookup runs.
            /// </summary>
            protected override Control? HitTest(PointF localPoint)
            {
                if (!Visible)
                    return null;

                if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height)
                    return null;

                return base.HitTest(localPoint);
            }
        }

        /// <summary>
        /// Assembles the site form and owns all setup state in local variables: Skip/Import/Local
        /// values 0, 1 and 2 for each layer, the chosen local files, extent and terrain accuracy.
        /// File pickers fill the lists, expert mode decides whether Local may be chosen, and the
        /// import button validates the Local choices, builds SiteContextImportOptions and runs the
        /// import. While an import runs, the same button becomes its cancel button.
        /// </summary>
        private static Control BuildSiteSetup(IGlobalSettings globalSettings, IGeocodingService geocoder, IStartHandler startHandler, Action showInsights, IUsageLogger usageLogger)
        {
            // The shared global climate binding is used when present, otherwise a private one. Its
            // range is forced to 0 to 2 and its value clamped, so an old value of 5 becomes 2 and
            // -1 becomes 0.
            var climateDataSource = globalSettings.ClimateDataSource ?? new NumericalBinding();
            climateDataSource.MinValue = 0;
            climateDataSource.MaxValue = 2;
            climateDataSource.Increment = 1;
            climateDataSource.CurrentValue = Math.Max(0, Math.Min(2, climateDataSource.CurrentValue));
            // By default terrain, buildings and trees are set to Import and point clouds to Skip.
            var terrainSource = new NumericalBinding { CurrentValue = 1, MinValue = 0, MaxValue = 2, Increment = 1 };
            var buildingsSource = new NumericalBinding { CurrentValue = 1, MinValue = 0, MaxValue = 2, Increment = 1 };
            var treesSource = new NumericalBinding { CurrentValue = 1, MinValue = 0, MaxValue = 2, Increment = 1 };
            var pointCloudSource = new NumericalBinding { CurrentValue = 0, MinValue = 0, MaxValue = 2, Increment = 1 };
            // Seeded from the stored local climate file so an earlier choice is offered again
            // without a new pick.
            string? climateFilePath = globalSettings.LocalClimateFilePath;
            var terrainFilePaths = new List<string>();
            var buildingFilePaths = new List<string>();
            var treePointFilePaths = new List<string>();
            // Tree survey plans are kept beside the tree point files; PickTreePointFiles always
            // replaces both lists together.
            var treeSurveyPlans = new List<TreeSurveyImportPlan>();
            var pointCloudFilePaths = new List<string>();
            // Extent in meters from 100 to 2000 in steps of 10, starting from the handler's
            // default; every change is pushed to the handler further down.
            NumericalBinding contextExtentBinding = new()
            {
                CurrentValue = startHandler.DefaultContextExtentMeters,
                MinValue = 100,
                MaxValue = 2000,
                Increment = 10,
                Unit = Data.Unit.Meter
            };
            // Maximum terrain simplification error in meters, from 0.02 to 0.5 with a 0.05
            // default; it is passed as TerrainSimplificationMaxErrorMeters on import.
            NumericalBinding terrainAccuracyBinding = new()
            {
                CurrentValue = 0.05,
                MinValue = 0.02,
                MaxValue = 0.5,
                Increment = 0.01f,
                Unit = Data.Unit.Meter
            };
            var page = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Padding(0)
            };

            // The picker control and its three accessors share one selected-projection variable
            // inside CreateProjectionControls.
            var (projectionControl, getSelectedProjection, setSelectedProjection, refreshProjectionPresets) = CreateProjectionControls(globalSettings);
            // The search control gets the preset refresh so that picking a new location also
            // updates the suggested projections.
            var searchControl = CreateSearchControl(globalSettings, geocoder, startHandler, usageLogger, refreshProjectionPresets);
            // The outline button is bound to the handler's outline count and takes three
            // callbacks, logged as remove, add and clear. Adding switches on site selection and
            // the viewport map before starting the pick with the current extent.
            var setSiteOutlineControl = ButtonExtensions.CreateSelectionButton(
                "outline",
                startHandler.SiteOutlineCount,
                _ =>
                {
                    usageLogger.Log("Start_RemoveSiteOutline");
                    startHandler.RemoveSiteOutline();
                },
                _ =>
                {
                    usageLogger.Log("Start_SiteOutline");
                    globalSettings.SiteSelectionModeActive.Active = true;
                    globalSettings.DisplayViewportMap.Active = true;
                    startHandler.PickSiteOutlineAsync(contextExtentBinding.CurrentValue);
                },
                _ =>
                {
                    usageLogger.Log("Start_ClearSiteOutline");
                    startHandler.ClearSiteOutline();
                },
                "Add outline")
                .WithDocumentationId("start.location.site-outline")
                .WithExtendedTooltip();
            setSiteOutlineControl.FixedHeight = Settings.SliderHeight;
            setSiteOutlineControl.EmptyLabelText = "Add outline";
            setSiteOutlineControl.PopulatedLabelText = "1 outline";
            setSiteOutlineControl.RemoveTooltipText = "Remove outline";
            setSiteOutlineControl.AddTooltipText = "Add outline";
            setSiteOutlineControl.ClearTooltipText = "Clear outline";
            // Extension sets are case-insensitive so ".TIF" and ".tif" both pass; ".asc" is
            // accepted both as terrain and as a point cloud.
            var terrainFileExtensions = new HashSet<string>(new[] { ".tif", ".tiff", ".asc" }, StringComparer.OrdinalIgnoreCase);
            var pointCloudFileExtensions = new HashSet<string>(new[] { ".las", ".laz", ".e57", ".xyz", ".csv", ".txt", ".asc", ".pts", ".ply" }, StringComparer.OrdinalIgnoreCase);
            var treePointFileExtensions = new HashSet<string>(new[] { ".csv", ".txt", ".xyz" }, StringComparer.OrdinalIgnoreCase);
            var climateFileButton = new Button("Select EPW file", null)
            {
                FixedHeight = Settings.SliderHeight,
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            }.WithDocumentationId("start.import.climate").WithExtendedTooltip();
            var terrainFilesButton = new Button("Select DEM files", null)
            {
                FixedHeight = Settings.SliderHeight,
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            }.WithDocumentationId("start.import.terrain").WithExtendedTooltip();
            var buildingFilesButton = new Button("Select 3D files", null)
            {
                FixedHeight = Settings.SliderHeight,
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            }.WithDocumentationId("start.import.buildings").WithExtendedTooltip();
            var treePointFilesButton = new Button("Select point files", null)
            {
                FixedHeight = Settings.SliderHeight,
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            }.WithDocumentationId("start.import.trees").WithExtendedTooltip();
            var pointCloudFilesButton = new Button("Select point clouds", null)
            {
                FixedHeight = Settings.SliderHeight,
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            }.WithDocumentationId("start.import.point-cloud-files").WithExtendedTooltip();
            // Updates every file button caption from the current picks. Zero files shows the
            // prompt, one shows its file name, and more show a count, for example three DEM files
            // gives "3 DEM files". The climate caption prefers the picked path's file name, then
            // the stored local file name, then the prompt.
            void RefreshImportFileButtons()
            {
                var climateName = !string.IsNullOrWhiteSpace(climateFilePath)
                    ? Path.GetFileName(climateFilePath)
                    : globalSettings.LocalClimateFileName;
                climateFileButton.Text = string.IsNullOrWhiteSpace(climateName) ? "Select EPW file" : climateName;
                terrainFilesButton.Text = terrainFilePaths.Count switch
                {
                    0 => "Select DEM files",
                    1 => Path.GetFileName(terrainFilePaths[0]),
                    _ => $"{terrainFilePaths.Count} DEM files"
                };
                buildingFilesButton.Text = buildingFilePaths.Count switch
                {
                    0 => "Select 3D files",
                    1 => Path.GetFileName(buildingFilePaths[0]),
                    _ => $"{buildingFilePaths.Count} 3D files"
                };
                treePointFilesButton.Text = treePointFilePaths.Count switch
                {
                    0 => "Select point files",
                    1 => Path.GetFileName(treePointFilePaths[0]),
                    _ => $"{treePointFilePaths.Count} point files"
                };
                pointCloudFilesButton.Text = pointCloudFilePaths.Count switch
                {
                    0 => "Select point clouds",
                    1 => Path.GetFileName(pointCloudFilePaths[0]),
                    _ => $"{pointCloudFilePaths.Count} point-cloud files"
                };
            }
            // Called once so the captions reflect any stored climate file before the user picks
            // anything.
            RefreshImportFileButtons();
            var climateSourceHint = new Label(string.Empty)
            {
                Font = LabelFont.Small,
                IsEditable = false,
                HorizontalAlignment = Core.HorizontalAlignment.Fill,
                VerticalAlignment = VerticalAlignment.Center,
                Alignment = TextAlignment.Left
            };

            (string Title, string Details) GetClimateSourceDetails()
            {
                // Returns a short title for the label and longer tooltip details. Checks run in
                // order: no hourly data (loading or none), a local file name, baseline data or no
                // scenario data, then a projection year and scenario. Example: data equal to the
                // 2050 projection with scenario index 2 gives "2050 · High emissions".
                var data = globalSettings.HourlyWeatherData;
                if (data == null || data.Length == 0)
                {
                    var value = globalSettings.ProjectionScenarioLoading?.Active == true
                        ? "Loading climate data…"
                        : "No weather loaded";
                    return (value, value);
                }

                var localName = globalSettings.LocalClimateFileName;
                if (!string.IsNullOrWhiteSpace(localName))
                    return (localName, globalSettings.WeatherDataPath ?? localName);

                // Reference comparison: the baseline case applies only when the loaded array is
                // the very same object as the baseline projection array.
                if (!globalSettings.HasScenarioData || data == globalSettings.ProjectionBaselineHourlyData)
                    return ("2025 · Current climate", "Weather representing current climate.");

                // The year also comes from reference equality with the 2050 and 2075 arrays; any
                // other array uses the year of its first record, which exists because an empty
                // array returned earlier.
                int year = data == globalSettings.Projection2050HourlyData
                    ? 2050
                    : data == globalSettings.Projection2075HourlyData
                        ? 2075
                        : data[0].Year;
                // Index 0 maps to low, 2 to high and 3 to very high emissions; 1 and any other
                // index fall to moderate.
                int scenarioIndex = ClimateProjectionScenarios.GetIndex(globalSettings.ProjectionScenarioDataId);
                string scenario = scenarioIndex switch
                {
                    0 => "Low emissions",
                    2 => "High emissions",
                    3 => "Very high emissions",
                    _ => "Moderate emissions"
                };
                return ($"{year} · {scenario}",
                    ClimateProjectionScenarios.GetLabel(scenarioIndex) + "\n" + ClimateProjectionScenarios.GetShortDescription(scenarioIndex));
            }

            // The hint text and the button captions depend on the same global climate fields, so
            // they are refreshed together.
            void RefreshClimateSourceHint()
            {
                climateSourceHint.Text = GetClimateSourceDetails().Title;
                RefreshImportFileButtons();
            }

            // The tooltip content is built at the moment it is shown, so it reflects the current
            // weather data rather than the data at build time.
            Control GetClimateSourceHintContent()
                => TooltipFactory.CreateWrappedTextContent(GetClimateSourceDetails().Details);

            void OnWeatherDataChanged() => RefreshClimateSourceHint();
            // Subscribed to a global event and detached on page dispose, so a disposed page stops
            // receiving weather updates.
            globalSettings.WeatherDataChanged += OnWeatherDataChanged;
            page.TrackDispose(() => globalSettings.WeatherDataChanged -= OnWeatherDataChanged);
            climateSourceHint.WithTooltip(GetClimateSourceHintContent, offset: default, showDelay: 2000);

            // Watching the loading flag lets the hint switch between "Loading climate data…" and
            // the final title; it is only attached when that binding exists.
            PropertyChangedEventHandler? climateLoadingChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(Data.BooleanBinding.Active))
                    RefreshClimateSourceHint();
            };
            if (globalSettings.ProjectionScenarioLoading != null)
            {
                globalSettings.ProjectionScenarioLoading.PropertyChanged += climateLoadingChangedHandler;
                page.TrackDispose(() => globalSettings.ProjectionScenarioLoading.PropertyChanged -= climateLoadingChangedHandler);
            }
            // Renders the hint once for the current state; the handlers above cover later changes.
            RefreshClimateSourceHint();

            // Logs, asks the handler for a file, and accepts it only with an .epw extension
            // (case-insensitive). A cancelled or blank result, or another extension, leaves the
            // previous path unchanged.
            void PickClimateFile()
            {
                usageLogger.Log("Start_LocalClimateFile");
                var selected = startHandler.SelectClimateFile();
                if (string.IsNullOrWhiteSpace(selected) || !string.Equals(Path.GetExtension(selected), ".epw", StringComparison.OrdinalIgnoreCase))
                    return;

                climateFilePath = selected;
                RefreshImportFileButtons();
            }

            // An empty or null selection keeps the earlier list. Otherwise the list is replaced by
            // the supported, case-insensitively distinct paths, and it may become empty if none
            // match. The first file with a projected reference system whose EPSG code is positive
            // becomes the selected projection; if none qualifies, the current projection stays.
            void PickTerrainFiles()
            {
                usageLogger.Log("Start_LocalTerrainFiles");
                var selected = startHandler.SelectTerrainFiles();
                if (selected == null || selected.Length == 0)
                    return;

                terrainFilePaths.Clear();
                terrainFilePaths.AddRange(selected.Where(path => terrainFileExtensions.Contains(Path.GetExtension(path))).Distinct(StringComparer.OrdinalIgnoreCase));
                RefreshImportFileButtons();
                var suggestedProjection = terrainFilePaths
                    .Select(path => LocalDemImporter.TryGetProjectedCoordinateReferenceSystem(path, out var projection) ? projection : null)
                    .FirstOrDefault(projection => projection?.EpsgCode > 0);
                if (suggestedProjection != null)
                    setSelectedProjection(suggestedProjection);
            }

            // Building files are only deduplicated and not filtered by extension; any non-empty
            // selection replaces the earlier list.
            void PickBuildingFiles()
            {
                usageLogger.Log("Start_LocalBuildingFiles");
                var selected = startHandler.SelectBuildingFiles();
                if (selected == null || selected.Length == 0)
                    return;

                buildingFilePaths.Clear();
                buildingFilePaths.AddRange(selected.Distinct(StringComparer.OrdinalIgnoreCase));
                RefreshImportFileButtons();
            }

            // Keeps only supported, distinct point files, then asks the handler to configure the
            // survey import. If nothing is supported or the configuration returns null, both
            // earlier lists are kept. Otherwise files and plans are replaced together so they stay
            // in step.
            void PickTreePointFiles()
            {
                usageLogger.Log("Start_LocalTreePointFiles");
                var selected = startHandler.SelectTreePointFiles();
                if (selected == null || selected.Length == 0)
                    return;

                var supported = selected
                    .Where(path => treePointFileExtensions.Contains(Path.GetExtension(path)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (supported.Count == 0)
                    return;

                var plans = startHandler.ConfigureTreeSurveyImport(supported);
                if (plans == null)
                    return;

                treePointFilePaths.Clear();
                treePointFilePaths.AddRange(supported);
                treeSurveyPlans.Clear();
                treeSurveyPlans.AddRange(plans);
                RefreshImportFileButtons();
            }

            // A non-empty selection replaces the list with supported, distinct files, so picking
            // only unsupported types empties it.
            void PickPointCloudFiles()
            {
                usageLogger.Log("Start_PointCloudFiles");
                var selected = startHandler.SelectPointCloudFiles();
                if (selected == null || selected.Length == 0)
                    return;

                pointCloudFilePaths.Clear();
                pointCloudFilePaths.AddRange(selected.Where(path => pointCloudFileExtensions.Contains(Path.GetExtension(path))).Distinct(StringComparer.OrdinalIgnoreCase));
                RefreshImportFileButtons();
            }

            // Every file button opens its picker directly; the import button calls the same
            // pickers when a Local source has no files yet.
            climateFileButton.Clicked.Subscribe(_ => PickClimateFile());
            terrainFilesButton.Clicked.Subscribe(_ => PickTerrainFiles());
            buildingFilesButton.Clicked.Subscribe(_ => PickBuildingFiles());
            treePointFilesButton.Clicked.Subscribe(_ => PickTreePointFiles());
            pointCloudFilesButton.Clicked.Subscribe(_ => PickPointCloudFiles());

            Slider? contextExtentSlider = null;
            Slider? projectNorthSlider = null;

            // Site rows come first: address search, outline, then sliders for extent and project
            // north.
            page.AddHeaderSecondary("Site");
            page.AddDocumentedLabelAndControlsExtended("start.location.search", "Address", searchControl);
            page.AddDocumentedLabelAndControlsExtended("start.location.site-outline", "Site", setSiteOutlineControl);
            // The slider range is 100 to unbounded with a step of 10, displayed in the global unit
            // system with no decimals.
            page.AddDocumentedLabelAndSliderExtended(
                "start.location.context-extent",
                "Extent",
                contextExtentBinding.WithSliderSettingsLimits(100, double.PositiveInfinity),
                out contextExtentSlider,
                globalSettings.UnitSystem,
                10f);
            contextExtentSlider.DecimalPlaces = 0;
            // Project north is edited through the global binding itself, limited to 0 to 360
            // degrees with two decimals.
            page.AddDocumentedLabelAndSliderExtended(
                "start.location.project-north",
                "North",
                globalSettings.ProjectNorth.WithSliderSettingsLimits(0, 360),
                out projectNorthSlider,
                new UnitBinding { Unit = Data.Unit.Degree },
                0.01f);
            projectNorthSlider.DecimalPlaces = 2;
            // Every extent change goes to the handler straight away; the extra call after
            // subscribing sends the initial value that no change event reports.
            PropertyChangedEventHandler contextExtentChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                    startHandler.SetContextExtent(contextExtentBinding.CurrentValue);
            };
            contextExtentBinding.PropertyChanged += contextExtentChangedHandler;
            page.TrackDispose(() => contextExtentBinding.PropertyChanged -= contextExtentChangedHandler);
            startHandler.SetContextExtent(contextExtentBinding.CurrentValue);
            var sourceBox = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            };

            // Each of these is true only while its source is 2, the Local option, and it shows or
            // hides that layer's file button row.
            var climateSourceMatchesBasic = CreateSourceMatchBinding(climateDataSource, 2, page);
            var terrainSourceMatchesBasic = CreateSourceMatchBinding(terrainSource, 2, page);
            var buildingsSourceMatchesBasic = CreateSourceMatchBinding(buildingsSource, 2, page);
            var treesSourceMatchesBasic = CreateSourceMatchBinding(treesSource, 2, page);
            var pointCloudSourceMatchesBasic = CreateSourceMatchBinding(pointCloudSource, 2, page);

            // Leaving expert mode moves Local selections back to Import; the call right after
            // subscribing applies the same rule to the starting values.
            PropertyChangedEventHandler expertModeChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(BooleanBinding.Active))
                    RestrictAdvancedSourceStatesToBasic();
            };
            globalSettings.ExpertMode.PropertyChanged += expertModeChangedHandler;
            page.TrackDispose(() => globalSettings.ExpertMode.PropertyChanged -= expertModeChangedHandler);
            RestrictAdvancedSourceStatesToBasic();

            // Each group shows a Skip/Import toggle in basic mode and a Skip/Import/Local toggle
            // in expert mode, plus a file button row while Local is chosen. The value 1 is what
            // the basic toggle writes when switched on.
            AddSourceOptionGroup(
                sourceBox,
                globalSettings.ExpertMode,
                "Climate data",
                climateDataSource,
                1,
                "start.import.climate",
                panel => AddSourceOptionToggle(panel, "Climate data", climateDataSource, "start.import.climate", "Skip", "Import", "Local"),
                climateSourceMatchesBasic,
                "EPW",
                climateFileButton);
            AddSourceOptionGroup(
                sourceBox,
                globalSettings.ExpertMode,
                "Terrain",
                terrainSource,
                1,
                "start.import.terrain",
                panel => AddSourceOptionToggle(panel, "Terrain", terrainSource, "start.import.terrain", "Skip", "Import", "Local"),
                terrainSourceMatchesBasic,
                "DEM",
                terrainFilesButton);
            AddSourceOptionGroup(
                sourceBox,
                globalSettings.ExpertMode,
                "Buildings",
                buildingsSource,
                1,
                "start.import.buildings",
                panel => AddSourceOptionToggle(panel, "Buildings", buildingsSource, "start.import.buildings", "Skip", "Import", "Local"),
                buildingsSourceMatchesBasic,
                "3D files",
                buildingFilesButton);
            AddSourceOptionGroup(
                sourceBox,
                globalSettings.ExpertMode,
                "Trees",
                treesSource,
                1,
                "start.import.trees",
                panel => AddSourceOptionToggle(panel, "Trees", treesSource, "start.import.trees", "Skip", "Import", "Local"),
                treesSourceMatchesBasic,
                "Points",
                treePointFilesButton);
            // Point cloud is the only group whose file row has its own documentation id; the
            // others reuse the group id.
            AddSourceOptionGroup(
                sourceBox,
                globalSettings.ExpertMode,
                "Point cloud",
                pointCloudSource,
                1,
                "start.import.point-clouds",
                panel => AddSourceOptionToggle(panel, "Point cloud", pointCloudSource, "start.import.point-clouds", "Skip", "Import", "Local"),
                pointCloudSourceMatchesBasic,
                "Files",
                pointCloudFilesButton,
                "start.import.point-cloud-files");
            // The weather hint row is always shown, whatever the climate source.
            AddSourceOptionRow(sourceBox, "Weather file", climateSourceHint);

            page.AddVerticalSpace(Settings.SpaceDouble);
            page.AddHeaderSecondary("Context");
            page.AddChild(sourceBox);

            page.AddVerticalSpace(Settings.SpaceDouble);
            // Projection and terrain accuracy controls are built inside the expert section, whose
            // visibility follows expert mode.
            var advancedSection = new ExpertSection(globalSettings.ExpertMode, section =>
            {
                section.AddVerticalSpace(Settings.SpaceDouble);
                section.AddHeaderSecondary(Strings.AdvancedSettings_Label);
                section.AddDocumentedLabelAndControlsExtended("start.advanced.projection-search", "Projection", projectionControl);
                projectionControl.WithTooltip(
                    "Controls where imported geometry is placed.",
                    () => TooltipFactory.CreateWrappedTextContent("Local origin keeps imported context near 0,0 for lightweight Rhino modeling. Choose a projected EPSG system to preserve geolocated eastings and northings. Search supports EPSG codes, projection names, and regional terms."),
                    showDelay: 2000);
                section.AddDocumentedLabelAndSliderExtended("start.advanced.terrain-accuracy", "Accuracy", terrainAccuracyBinding.WithSliderSettingsLimits(0.02, 0.5),
                    out var terrainAccuracySlider,
                    globalSettings.UnitSystem,
                    0.01f,
                    "Controls terrain simplification.",
                    true);
                terrainAccuracySlider.WithTooltip(
                    "Controls terrain simplification.",
                    () => TooltipFactory.CreateWrappedTextContent(
                        "Controls the maximum terrain simplification error. Smaller values keep more terrain detail and produce heavier geometry. Larger values simplify terrain more aggressively, making the import lighter and faster."),
                    showDelay: 2000);
            });
            page.AddChild(advancedSection);
            page.AddVerticalSpace(Settings.SpaceDouble);

            // This button both starts the import and, while an import runs, requests its
            // cancellation; its caption tells which.
            var loadDataButton = new AsymmetricGlowButton("Import site context", null)
            {
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            }.WithDocumentationId("start.actions.set-up-project").WithExtendedTooltip();
            var setupProgress = new SiteImportProgressStrip();
            // These flags are shared by the click handler and the progress callback;
            // setupInProgress turns later clicks into cancel requests.
            bool setupInProgress = false;
            bool cancelRequested = false;
            bool suppressProgressUpdates = false;
            // The async click handler runs the whole import; the finally block resets the button
            // even when the import throws.
            loadDataButton.Clicked.Subscribe(async _ =>
            {
                // A second click while importing requests cancellation once and changes the
                // caption; further clicks do nothing until the import ends.
                if (setupInProgress)
                {
                    if (!cancelRequested)
                    {
                        cancelRequested = true;
                        usageLogger.Log("Start_CancelSetupProject");
                        loadDataButton.Text = "Canceling import";
                        startHandler.CancelSiteContextImport();
                    }
                    return;
                }

                // Source values are truncated to ints: 0 Skip, 1 Import, 2 Local.
                int climateSourceValue = (int)climateDataSource.CurrentValue;
                int terrainSourceValue = (int)terrainSource.CurrentValue;
                int buildingSourceValue = (int)buildingsSource.CurrentValue;
                int treeSourceValue = (int)treesSource.CurrentValue;
                int pointCloudSourceValue = (int)pointCloudSource.CurrentValue;
                // For each Local source without files, the picker is opened, and if it still has
                // none the click ends without importing. Climate first falls back to the stored
                // path. Example: terrain on Local with an empty list opens the DEM dialog, and a
                // cancel or only unsupported files stop here.
                if (climateSourceValue == 2 && string.IsNullOrWhiteSpace(climateFilePath))
                    climateFilePath = globalSettings.LocalClimateFilePath;
                if (climateSourceValue == 2 && string.IsNullOrWhiteSpace(climateFilePath))
                    PickClimateFile();
                if (climateSourceValue == 2 && string.IsNullOrWhiteSpace(climateFilePath))
                    return;
                if (terrainSourceValue == 2 && terrainFilePaths.Count == 0)
                    PickTerrainFiles();
                if (terrainSourceValue == 2 && terrainFilePaths.Count == 0)
                    return;
                if (buildingSourceValue == 2 && buildingFilePaths.Count == 0)
                    PickBuildingFiles();
                if (buildingSourceValue == 2 && buildingFilePaths.Count == 0)
                    return;
                if (treeSourceValue == 2 && treePointFilePaths.Count == 0)
                    PickTreePointFiles();
                if (treeSourceValue == 2 && treePointFilePaths.Count == 0)
                    return;
                if (pointCloudSourceValue == 2 && pointCloudFilePaths.Count == 0)
                    PickPointCloudFiles();
                if (pointCloudSourceValue == 2 && pointCloudFilePaths.Count == 0)
                    return;

                // Reaching this point means every Local source has files; the running state,
                // caption and progress strip are set before any awaiting.
                usageLogger.Log("Start_SetupProject");
                setupInProgress = true;
                cancelRequested = false;
                suppressProgressUpdates = false;
                loadDataButton.Text = "Cancel import";
                setupProgress.Begin();

                // Coordinates and extent are read once here, so later edits on the page do not
                // change the running import.
                globalSettings.DisplayViewportMap.Active = false;
                var selectedLatitude = globalSettings.Latitude;
                var selectedLongitude = globalSettings.Longitude;
                var selectedExtent = contextExtentBinding.CurrentValue;
                // Climate data counts as requested for both Import and Local, while the
                // ClimateData option below is true only for Import.
                globalSettings.ClimateDataRequested.Active = climateSourceValue != 0;
                // Point clouds are flagged for both Import and Local, unlike the other layers,
                // which are flagged only for Import. Local lists are copied with ToList, so picks
                // made during the import do not change the options being used.
                var importOptions = new SiteContextImportOptions
                {
                    ClimateData = climateSourceValue == 1,
                    Terrain = terrainSourceValue == 1,
                    Buildings = buildingSourceValue == 1,
                    Trees = treeSourceValue == 1,
                    PointClouds = pointCloudSourceValue is 1 or 2,
                    LocalClimateFilePath = climateSourceValue == 2 ? climateFilePath : null,
                    LocalTerrainFilePaths = terrainSourceValue == 2 ? terrainFilePaths.ToList() : new List<string>(),
                    LocalBuildingFilePaths = buildingSourceValue == 2 ? buildingFilePaths.ToList() : new List<string>(),
                    LocalTreeFilePaths = treeSourceValue == 2 ? treePointFilePaths.ToList() : new List<string>(),
                    TreeSurveyPlans = treeSourceValue == 2 ? treeSurveyPlans.ToList() : new List<TreeSurveyImportPlan>(),
                    PointCloudFilePaths = pointCloudSourceValue == 2 ? pointCloudFilePaths.ToList() : new List<string>(),
                    TerrainSimplificationMaxErrorMeters = terrainAccuracyBinding.CurrentValue
                };
                // A null selection means local origin: geometry is not geolocated and no output
                // EPSG code is set.
                var queryProjectedCoordinateSystem = getSelectedProjection();
                if (queryProjectedCoordinateSystem != null)
                {
                    importOptions.GeolocateImportedGeometry = true;
                    importOptions.OutputProjectionEpsgCode = queryProjectedCoordinateSystem.EpsgCode;
                }

                // The insights flyout opens before the import whenever climate data is requested.
                if (climateSourceValue != 0)
                    showInsights();
                try
                {
                    // The handler's result decides the outcome; progress updates go to the strip
                    // unless a cancel has been confirmed.
                    if (await startHandler.ImportSiteContextAsync(selectedLatitude, selectedLongitude, selectedExtent, importOptions, update =>
                        {
                            if (!suppressProgressUpdates)
                                setupProgress.SetProgress(update);
                        }))
                    {
                        // After a successful Local climate import, the stored global path is
                        // adopted and the caption refreshed.
                        if (climateSourceValue == 2 && !string.IsNullOrWhiteSpace(globalSettings.LocalClimateFilePath))
                        {
                            climateFilePath = globalSettings.LocalClimateFilePath;
                            RefreshImportFileButtons();
                        }
                        // Setting this flag triggers Build's listener, which leaves site selection
                        // and hides the map.
                        globalSettings.ProjectSetupComplete.Active = true;
                    }
                    else if (cancelRequested)
                    {
                        // A false result after a cancel request counts as cancellation: later
                        // progress callbacks are muted so they cannot show the hidden strip again,
                        // and the site preview comes back.
                        suppressProgressUpdates = true;
                        setupProgress.Hide();
                        RestoreSiteSelectionPreview();
                    }
                    else
                    {
                        // A false result without a cancel request is shown as a failure, and the
                        // site selection preview comes back.
                        setupProgress.Fail();
                        RestoreSiteSelectionPreview();
                    }
                }
                catch (Exception)
                {
                    // An exception is treated like a failed import; the exception itself is
                    // discarded.
                    setupProgress.Fail();
                    RestoreSiteSelectionPreview();
                }
                finally
                {
                    // cancelRequested is not reset here; it is cleared when the next import
                    // starts.
                    setupInProgress = false;
                    loadDataButton.Text = "Import site context";
                }
            });

            // Puts the viewport back into site picking: selection mode on, map shown, preview
            // redrawn.
            void RestoreSiteSelectionPreview()
            {
                globalSettings.SiteSelectionModeActive.Active = true;
                globalSettings.DisplayViewportMap.Active = true;
                startHandler.ShowSiteImportPreview();
            }

            page.AddChild(loadDataButton);
            page.AddChild(setupProgress);

            // Does nothing in expert mode. Otherwise terrain, buildings, trees and point clouds
            // set to Local go back to Import. Climate stays Local only if a stored local path or
            // file name exists.
            void RestrictAdvancedSourceStatesToBasic()
            {
                if (globalSettings.ExpertMode.Active)
                    return;

                if ((int)climateDataSource.CurrentValue == 2 && string.IsNullOrWhiteSpace(globalSettings.LocalClimateFilePath) && string.IsNullOrWhiteSpace(globalSettings.LocalClimateFileName))
                    climateDataSource.CurrentValue = 1;
                if ((int)terrainSource.CurrentValue == 2)
                    terrainSource.CurrentValue = 1;
                if ((int)buildingsSource.CurrentValue == 2)
                    buildingsSource.CurrentValue = 1;
                if ((int)treesSource.CurrentValue == 2)
                    treesSource.CurrentValue = 1;
                if ((int)pointCloudSource.CurrentValue == 2)
                    pointCloudSource.CurrentValue = 1;
            }
            return page;
        }

        /// <summary>
        /// Gives a one-way boolean that is true while the source equals selectedIndex. It tracks
        /// later changes and is detached when owner is disposed.
        /// </summary>
        private static BooleanBinding CreateSourceMatchBinding(NumericalBinding source, int selectedIndex, Control owner)
        {
            var binding = new BooleanBinding
            {
                Active = (int)source.CurrentValue == selectedIndex
            };

            PropertyChangedEventHandler sourceChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                    return;

                binding.Active = (int)source.CurrentValue == selectedIndex;
            };
            source.PropertyChanged += sourceChangedHandler;
            owner.TrackDispose(() => source.PropertyChanged -= sourceChangedHandler);

            return binding;
        }

        /// <summary>
        /// Gives a one-way boolean that is true while the source is anything other than 0, detached
        /// on owner disposal.
        /// </summary>
        private static BooleanBinding CreateSourceActiveBinding(NumericalBinding source, Control owner)
        {
            var binding = new BooleanBinding
            {
                Active = (int)source.CurrentValue != 0
            };

            PropertyChangedEventHandler sourceChangedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
                    return;

                binding.Active = (int)source.CurrentValue != 0;
            };
            source.PropertyChanged += sourceChangedHandler;
            owner.TrackDispose(() => source.PropertyChanged -= sourceChangedHandler);

            return binding;
        }

        /// <summary>
        /// Adds one vertical group to the panel: a section that swaps between the basic toggle and
        /// the advanced row with expert mode, plus an optional conditional details row.
        /// </summary>
        private static void AddSourceOptionGroup(
            Panel panel,
            BooleanBinding expertMode,
            string labelText,
            NumericalBinding source,
            int basicImportSource,
            string documentationId,
            Action<Panel> advancedRow,
            BooleanBinding? detailsBinding = null,
            string? detailsLabel = null,
            Control? detailsControl = null,
            string? detailsDocumentationId = null)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = Settings.ContentSpacing,
                HorizontalAlignment = Core.HorizontalAlignment.Fill
            };

            row.AddSwappableSection(
                expertMode,
                basicPanel => AddBasicSourceOptionToggle(basicPanel, labelText, source, basicImportSource, documentationId),
                advancedRow);

            // The details row is added only when its binding, control and non-blank label are all
            // given; its documentation id falls back to the group id.
            if (detailsBinding != null && detailsControl != null && !string.IsNullOrWhiteSpace(detailsLabel))
                AddConditionalDetailsRow(row, detailsBinding, detailsDocumentationId ?? documentationId, detailsLabel, detailsControl);

            panel.AddChild(row);
        }

        /// <summary>
        /// Builds the labelled row through a temporary panel and moves the first child into the
        /// group; the empty temporary panel is disposed with the group. If the helper added
        /// nothing, the temporary panel is disposed and no row is added. The row's visibility
        /// follows the binding, with a relayout on each change.
        /// </summary>
        private static void AddConditionalDetailsRow(StackPanel group, BooleanBinding binding, string documentationId, string labelText, Control control)
        {
            var rows = new StackPanel();
            rows.AddDocumentedLabelAndControlsExtended(documentationId, labelText, control);
            if (rows.Children.Count == 0)
            {
                rows.Dispose();
                return;
            }

            var row = rows.Children[0];
            rows.Children.RemoveAt(0);
            group.TrackDispose(rows);
            row.Visible = binding.Active;

            PropertyChangedEventHandler handler = (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active))
                    return;

                row.Visible = binding.Active;
                group.NeedsLayout?.Invoke();
                group.MarkDirty();
            };
            binding.PropertyChanged += handler;
            group.TrackDispose(() => binding.PropertyChanged -= handler);
            group.AddChild(row);
        }

        /// <summary>
        /// The basic toggle shows only Skip and Import over the three-state source, using the
        /// two-way binding below.
        /// </summary>
        private static void AddBasicSourceOptionToggle(Panel panel, string labelText, NumericalBinding source, int importSource, string documentationId)
        {
            var binding = CreateBasicSourceBinding(source, importSource, panel);
            var toggle = new SegmentedToggle
            {
                Binding = binding,
                FixedHeight = Settings.SliderHeight,
                VerticalAlignment = VerticalAlignment.Center,
                LeftContent = CreateImportToggleLabel("Skip"),
                RightContent = CreateImportToggleLabel("Import")
            }.WithDocumentationId(documentationId).WithExtendedTooltip();

            AddSourceOptionRow(panel, labelText, toggle);
        }

        /// <summary>
        /// Keeps a boolean and the numeric source in step in both directions, with a guard flag
        /// against re-entrant updates. Turning the toggle on writes importSource and turning it off
        /// writes 0. Example: a source of 2 shows as on and stays 2 until the toggle itself
        /// changes.
        /// </summary>
        private static BooleanBinding CreateBasicSourceBinding(NumericalBinding source, int importSource, Control owner)
        {
            var binding = new BooleanBinding
            {
                Active = (int)source.CurrentValue != 0
            };

            bool syncing = false;

            PropertyChangedEventHandler sourceHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(NumericalBinding.CurrentValue) || syncing)
                    return;

                syncing = true;
                binding.Active = (int)source.CurrentValue != 0;
                syncing = false;
            };
            PropertyChangedEventHandler bindingHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active) || syncing)
                    return;

                syncing = true;
                source.CurrentValue = binding.Active ? importSource : 0;
                syncing = false;
            };

            source.PropertyChanged += sourceHandler;
            binding.PropertyChanged += bindingHandler;
            owner.TrackDispose(() =>
            {
                source.PropertyChanged -= sourceHandler;
                binding.PropertyChanged -= bindingHandler;
            });

            return binding;
        }

        /// <summary>
        /// The position of each option label is its source value, so "Skip", "Import", "Local" map
        /// to 0, 1 and 2.
        /// </summary>
        private static void AddSourceOptionToggle(
            Panel panel,
            string labelText,
            NumericalBinding binding,
            string documentationId,
            params string[] options)
        {
            var control = new SegmentedToggle(
                binding,
                options.Select(CreateImportToggleLabel).ToArray())
            {
                FixedHeight = Settings.SliderHeight,
                VerticalAlignment = VerticalAlignment.Center
            }.WithDocumentationId(documentationId).WithExtendedTooltip();

            AddSourceOptionRow(panel, labelText, control);
        }

        /// <summary>
        /// Lays out a fixed-width left label and a right-aligned control container in one row of
        /// slider height.
        /// </summary>
        private static void AddSourceOptionRow(Panel panel, string labelText, Control control)
        {
            var label = new Label(labelText)
            {
                FixedWidth = Settings.LabelWidth,
                HorizontalAlignment = Core.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Alignment = TextAlignment.Left,
                IsEditable = false
            };

            var controlContainer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                ChildAlignment = LayoutAlignment.Right,
                HorizontalAlignment = Core.HorizontalAlignment.Fill,
                FixedHeight = Settings.SliderHeight
            };
            controlContainer.AddChild(control);

            var layout = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                ChildAlignment = LayoutAlignment.Left,
                HorizontalAlignment = Core.HorizontalAlignment.Fill,
                FixedHeight = Settings.SliderHeight
            };
            layout.AddChild(label);
            layout.AddChild(controlContainer);

            panel.AddChild(layout);
        }

        /// <summary>
        /// Small, read-only label used for all toggle segments.
        /// </summary>
        private static Label CreateImportToggleLabel(string text)
            => new(text)
            {
                Font = LabelFont.Small,
                IsEditable = false
            };

        /// <summary>
        /// Builds the address search that geocodes typed text and, on confirming a location result,
        /// updates the place name, the handler's location, the projection presets and the site
        /// preview.
        /// </summary>
        private static SearchControl CreateSearchControl(
            IGlobalSettings globalSettings,
            IGeocodingService geocoder,
            IStartHandler startHandler,
            IUsageLogger usageLogger,
            Action refreshProjectionPresets)
        {
            var searchControl = new SearchControl(globalSettings.LocationPlaceName, false)
            {
                HorizontalAlignment = Core.HorizontalAlignment.Fill,
                FixedHeight = Settings.SliderHeight,
                BackgroundColor = StyleManager.GetColor(ColorKey.SurfaceSunken),
                Padding = new Padding(10f, 4f),
                CornerRadius = 4f,
                EnableDropShadow = false,
                DropDownMinWidth = 300f,
                PlaceholderText = Strings.Location_Placeholder
            }.WithDocumentationId("start.location.search").WithExtendedTooltip();

            // Search runs through the shared helper with the caller tag "Start" and the control's
            // cancellation token.
            searchControl.SearchHandler = async (text, token) => await LocationSearchHelper.SearchAsync(geocoder, "Start", text, token);

            // Confirmations that are not location results are ignored. For a location, the presets
            // refresh after the handler's location is set, so they use the new coordinates, and
            // the viewport then returns to site selection with the map shown.
            searchControl.SelectionConfirmed += (_, result) =>
            {
                if (LocationSearchHelper.TryGetLocationResult(result, out var locationResult))
                {
                    usageLogger.Log("Start_LocationSelected");
                    globalSettings.LocationPlaceName.Text = result.Label;
                    startHandler.SetLocation(locationResult, false);
                    refreshProjectionPresets?.Invoke();
                    globalSettings.SiteSelectionModeActive.Active = true;
                    globalSettings.DisplayViewportMap.Active = true;
                    startHandler.ShowSiteImportPreview();
                }
            };

            return searchControl;
        }

        /// <summary>
        /// Returns the picker together with accessors that share one selected projection, where
        /// null means local origin. The suggested and extended lists are rebuilt by RefreshPresets
        /// from the current site coordinates. The setter is used for DEM-detected projections, and
        /// RefreshPresets is called again when the location changes.
        /// </summary>
        private static (Control Control, Func<CoordinateReferenceSystemInfo?> GetSelectedProjection, Action<CoordinateReferenceSystemInfo?> SetSelectedProjection, Action RefreshPresets) CreateProjectionControls(IGlobalSettings globalSettings)
        {
            CoordinateReferenceSystemInfo? selectedProjection = null;
            List<CoordinateReferenceSystemInfo> suggested = new();
            List<CoordinateReferenceSystemInfo> extended = new();

            var projectionPicker = new SearchDropDown
            {
                HorizontalAlignment = Core.HorizontalAlignment.Fill,
                FixedHeight = Settings.SliderHeight,
                RowHeight = Settings.SliderHeight,
                MaxVisibleOptions = 8,
                SearchPlaceholderText = "Search EPSG code or projection..."
            };

            // A non-blank query returns the local-origin option if the query is a substring of its
            // label, then up to 120 catalog matches near the site, or a "No projections found"
            // header. Example: "loc" keeps Local origin. A blank query shows Local origin, then
            // the suggested and extended groups.
            projectionPicker.ItemsProvider = query =>
            {
                var trimmed = query?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    var searchResults = new List<SearchDropDownItem>();
                    if ("Local origin".Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                        searchResults.Add(SearchDropDownItem.Option("Local origin", null));

                    var matches = CoordinateReferenceSystemCatalog
                        .Search(trimmed, globalSettings.Latitude, globalSettings.Longitude, 120, true)
                        .ToList();

                    if (matches.Count > 0)
                    {
                        searchResults.Add(SearchDropDownItem.Header("Search results"));
                        searchResults.AddRange(matches.Select(CreateProjectionItem));
                    }

                    if (searchResults.Count == 0)
                        searchResults.Add(SearchDropDownItem.Header("No projections found"));

                    return searchResults;
                }

                var items = new List<SearchDropDownItem>
                {
                    SearchDropDownItem.Option("Local origin", null)
                };

                if (suggested.Count > 0)
                {
                    items.Add(SearchDropDownItem.Header("Suggested"));
                    items.AddRange(suggested.Select(CreateProjectionItem));
                }

                if (extended.Count > 0)
                {
                    items.Add(SearchDropDownItem.Header("More projections"));
                    items.AddRange(extended.Select(CreateProjectionItem));
                }

                return items;
            };

            // Catalog items are selected by EPSG code match; other items count as selected only
            // when they are selectable and no projection is chosen, which marks Local origin.
            projectionPicker.IsItemSelected = item =>
            {
                if (item.Data is not CoordinateReferenceSystemInfo projection)
                    return item.IsSelectable && selectedProjection == null;
                return selectedProjection?.EpsgCode == projection.EpsgCode;
            };

            // Confirming a catalog item stores it and shows its label; any other confirmed item
            // resets to local origin.
            projectionPicker.SelectionConfirmed += (_, item) =>
            {
                if (item.Data is CoordinateReferenceSystemInfo projection)
                {
                    selectedProjection = projection;
                    projectionPicker.SetSelectedText(projection.DisplayLabel);
                }
                else
                {
                    selectedProjection = null;
                    projectionPicker.SetSelectedText("Local origin");
                }
            };

            // Rebuilds up to five suggested presets, distinct by EPSG code, and the region-scoped
            // extended list. The current selection is kept when its EPSG code is still listed;
            // otherwise the picker falls back to local origin, which also drops a projection set
            // from a DEM if it is not among the presets.
            void RefreshPresets()
            {
                var currentSelection = selectedProjection?.EpsgCode;
                suggested = CoordinateReferenceSystemCatalog
                    .GetRecommendedPresets(globalSettings.Latitude, globalSettings.Longitude)
                    .GroupBy(projection => projection.EpsgCode)
                    .Select(group => group.First())
                    .Take(5)
                    .ToList();
                extended = GetSiteScopedExtendedPresets(suggested);

                if (currentSelection != null)
                {
                    var stillPresent = suggested.Concat(extended).FirstOrDefault(projection => projection.EpsgCode == currentSelection.Value);
                    if (stillPresent != null)
                    {
                        selectedProjection = stillPresent;
                        projectionPicker.SetSelectedText(stillPresent.DisplayLabel);
                        return;
                    }
                }

                selectedProjection = null;
                projectionPicker.SetSelectedText("Local origin");
            }

            RefreshPresets();
            // The setter ignores null, so it can never reset the picker to local origin; only the
            // dropdown or RefreshPresets do that.
            return (
                projectionPicker,
                () => selectedProjection,
                projection =>
                {
                    if (projection == null)
                        return;

                    selectedProjection = projection;
                    projectionPicker.SetSelectedText(projection.DisplayLabel);
                },
                RefreshPresets);
        }

        /// <summary>
        /// Derives the site's regions from the suggestions, ignoring "Global" and "Other", and
        /// falls back to Global when none remain. It returns projected systems not already
        /// suggested, from those regions or Global, distinct by EPSG code. Regional entries come
        /// before Global ones, each sorted by name, capped at 120.
        /// </summary>
        private static List<CoordinateReferenceSystemInfo> GetSiteScopedExtendedPresets(IReadOnlyList<CoordinateReferenceSystemInfo> suggestedOptions)
        {
            var suggestedCodes = suggestedOptions.Select(projection => projection.EpsgCode).ToHashSet();
            var siteRegions = suggestedOptions
                .Select(projection => projection.Region)
                .Where(region => region != "Global" && region != "Other")
                .Distinct()
                .ToHashSet();

            if (siteRegions.Count == 0)
                siteRegions.Add("Global");

            return CoordinateReferenceSystemCatalog.All
                .Where(projection => projection.IsProjected)
                .Where(projection => !suggestedCodes.Contains(projection.EpsgCode))
                .Where(projection => siteRegions.Contains(projection.Region) || projection.Region == "Global")
                .GroupBy(projection => projection.EpsgCode)
                .Select(group => group.First())
                .OrderBy(projection => projection.Region == "Global" ? 1 : 0)
                .ThenBy(projection => projection.Name)
                .Take(120)
                .ToList();
        }

        /// <summary>
        /// The option label adds the region after the display label, and the projection itself is
        /// attached as the item data used for selection.
        /// </summary>
        private static SearchDropDownItem CreateProjectionItem(CoordinateReferenceSystemInfo projection)
            => SearchDropDownItem.Option($"{projection.DisplayLabel} | {projection.Region}", projection);
    }
}
