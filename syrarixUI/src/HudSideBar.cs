/*
 * Builds the heads-up toolbar as two horizontal bars side by side. The main bar holds a location
 * split button with search, opacity and map-pan items, toggle buttons bound to global settings,
 * and export, tutorial and assistant buttons; the second bar holds insights, edit and assets
 * buttons. Build stores the settings, bindings, buttons and auth service in static fields, which
 * later event handlers, flyout factories and the bounds lookups read. Build therefore must run
 * before any of them. Flyout content is created on demand, and each flyout resets its button's
 * binding shortly after it is disposed. Calling Build again replaces every stored reference.
 */
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using SkiaSharp;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace syrarix.UI;

public static class HudSideBar
{
    public const float WorkspaceBarGap = 8;

    /// <summary>
    /// Set by Build. The property-change handlers and both flyout factories dereference it, so they
    /// depend on Build having run first.
    /// </summary>
    private static IGlobalSettings _globalSettings;
    /// <summary>
    /// Active state of the search button, which has no backing setting. It is recreated on each
    /// Build and cleared after the search flyout is disposed.
    /// </summary>
    private static BooleanBinding _searchBinding;
    /// <summary>
    /// Active state of the opacity button. Its change handler turns the viewport map on, and
    /// disposing the opacity flyout clears it.
    /// </summary>
    private static BooleanBinding _opacityBinding;
    /// <summary>
    /// These three buttons are assigned in BuildWorkspaceBar and stay null until then, in which
    /// case the TryGet bounds methods return false.
    /// </summary>
    private static Button _editButton;
    private static Button _insightsButton;
    private static Button _assetsButton;
    /// <summary>
    /// Kept so UpdateAssistantTooltip can rewrite this button's tooltip whenever organization
    /// access changes.
    /// </summary>
    private static Button _assistantButton;
    /// <summary>
    /// Holds the service whose access-changed event is subscribed, so the next Build can
    /// unsubscribe from it before switching to a new service.
    /// </summary>
    private static IAuthService _authService;

    /// <summary>
    /// Any of the optional bindings and callbacks may be null: the bindings are passed straight to
    /// CreateHUDButton, and the callbacks are invoked null-safely. Returns a transparent container
    /// with the main bar first and the workspace bar second.
    /// </summary>
    public static Panel Build(
        IGlobalSettings globalSettings,
        IGeocodingService geocoder,
        Action<LocationResult> onLocationSelected,
        int size, int panelPadding,
        BooleanBinding editBinding = null, BooleanBinding insightsBinding = null, BooleanBinding assetsBinding = null, Action onExportClicked = null,
        SKBitmap assistantIcon = null, Action<RectangleF> onAssistantClicked = null, IAuthService authService = null)
    {
        _globalSettings = globalSettings;

        var panel = new StackPanel
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.SidebarBackground),
            Orientation = Orientation.Horizontal,
            ChildAlignment = LayoutAlignment.Start,
            Padding = new Padding(panelPadding),
            CornerRadius = 4,
            Spacing = Settings.HUDSpacing
        };

        // Build location search flyout
        var locationSearchIcon = "syrarix.UI.Core.Icons.Hud_SearchLocation.svg";
        // The split button toggles DisplayViewportMap, and its search, opacity and pan items are
        // attached further down.
        var locationButton = ButtonExtensions.CreateHUDSplitButton("syrarix.UI.Core.Icons.Hud_Location.svg", Strings.Map_Action_Show, globalSettings.DisplayViewportMap);

        // Create binding for search button active state
        _searchBinding = new BooleanBinding();

        // Add search button with flyout
        var searchButton = ButtonExtensions.CreateHUDButton(
            locationSearchIcon,
            Strings.Search_Tooltip,
            _searchBinding);

        _opacityBinding = new BooleanBinding();
        _opacityBinding.PropertyChanged += OpacityBinding_PropertyChanged;

        // Add opacity button with slider flyout
        var opacityButton = ButtonExtensions.CreateHUDButton(
            "syrarix.UI.Core.Icons.Hud_Opacity.svg",
            Strings.Opacity_Tooltip,
            _opacityBinding
        );

        var hudPanButton = ButtonExtensions.CreateHUDButton(
            "syrarix.UI.Core.Icons.Hud_AdjustLocation.svg",
            Strings.Location_Action_Adjust,
            globalSettings.MapPanEnabled);
        // Turning map panning on also forces the viewport map on, through
        // MapPanBinding_PropertyChanged.
        globalSettings.MapPanEnabled.PropertyChanged += MapPanBinding_PropertyChanged;

        // The lambda captures the geocoder and the selection callback, so each time the flyout
        // opens it gets a fresh search control wired to them.
        searchButton.FlyoutContentFactory = () => CreateLocationSearchContent(geocoder, onLocationSelected);
        searchButton.FlyoutMinWidth = Settings.FlyoutWidth;
        searchButton.FlyoutAnchor = Anchor.Left;
        // The search and opacity flyouts use the same left anchor, -10 x offset and minimum width,
        // so both open in the same place.
        searchButton.FlyoutOffset = new SizeF(-10f, 0);

        // Passed as a method group with no captured state. It reads _globalSettings only when the
        // flyout actually opens.
        opacityButton.FlyoutContentFactory = CreateOpacitySliderContent;
        opacityButton.FlyoutAnchor = Anchor.Left;
        opacityButton.FlyoutMinWidth = Settings.FlyoutWidth;
        opacityButton.FlyoutOffset = new SizeF(-10f, 0);

        locationButton.AddItem(searchButton);
        locationButton.AddItem(opacityButton);
        locationButton.AddItem(hudPanButton);

        var valueLabelsIcon = "syrarix.UI.Core.Icons.Hud_InspectResult.svg";
        var showPointsIcon = "syrarix.UI.Core.Icons.Hud_ShowSamplePoints.svg";
        var inspectGeometryIcon = "syrarix.UI.Core.Icons.Hud_InspectGeometry.svg";
        var syrarixViewIcon = "syrarix.UI.Core.Icons.Modifier_Eye.svg";
        var expertModeIcon = "syrarix.UI.Core.Icons.Hud_ExpertMode.svg";

        var valueLabelsButton = ButtonExtensions.CreateHUDButton(valueLabelsIcon, Strings.Analysis_Action_Inspect, globalSettings.DisplayValueLabel);
        var showPointsButton = ButtonExtensions.CreateHUDButton(showPointsIcon, Strings.Analysis_Option_ShowPoints, globalSettings.DisplayPointCloud);
        var inspectGeometryButton = ButtonExtensions.CreateHUDButton(inspectGeometryIcon, Strings.InspectGeometry_Tooltip, globalSettings.InspectGeometry);
        var expertModeButton = ButtonExtensions.CreateHUDButton(expertModeIcon, Strings.ExpertMode, globalSettings.ExpertMode);
        var viewModeButton = ButtonExtensions.CreateHUDButton(syrarixViewIcon, Strings.DisplaySyrarixView_Tooltip, globalSettings.DisplaySyrarixView);

        var exportButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.HUD_Export.svg", "Export");
        // With no export callback supplied, clicking does nothing.
        exportButton.Clicked.Subscribe(_ => onExportClicked?.Invoke());

        // The tooltip body is looked up through TutorialContent using tutorial keys, with a plain
        // sentence passed as the final argument.
        var tutorialButton = ButtonExtensions.CreateHUDButton(
            "syrarix.UI.Core.Icons.Hud_Tutorial.svg",
            TutorialContent.GetBody(
                "tutorial",
                "tutorial.sidebar.tutorial",
                TutorialStepBody.Tooltip,
                "Show the quick tour."),
            globalSettings.TutorialModeActive);

        var assistantButton = CreateAssistantButton(assistantIcon, "Assistant");
        assistantButton.Clicked.Subscribe(_ =>
        {
            // Reports the button's on-screen rectangle grown by 2 on every side. For example, a
            // 32x32 button at (100, 10) yields (98, 8, 36, 36).
            var origin = assistantButton.GetVisualPosition(PointF.Empty);
            var bounds = new RectangleF(origin, assistantButton.Bounds.Size);
            bounds.Inflate(2f, 2f);
            onAssistantClicked?.Invoke(bounds);
        });
        _assistantButton = assistantButton;
        // Unsubscribing first means a repeated Build stops the previously stored service from
        // updating the tooltip before the new service is attached.
        if (_authService != null)
            _authService.OrganizationFeatureAccessChanged -= UpdateAssistantTooltip;
        _authService = authService;
        if (_authService != null)
            _authService.OrganizationFeatureAccessChanged += UpdateAssistantTooltip;
        // Sets the tooltip immediately so it matches the current access state without waiting for
        // the event to fire.
        UpdateAssistantTooltip();

        // The order of the children sets their left-to-right order in the horizontal bar.
        panel.AddChild(locationButton);
        panel.AddChild(valueLabelsButton);
        panel.AddChild(showPointsButton);
        panel.AddChild(inspectGeometryButton);
        panel.AddChild(viewModeButton);
        panel.AddChild(expertModeButton);
        panel.AddChild(exportButton);
        panel.AddChild(tutorialButton);

        panel.AddChild(assistantButton);

        // The outer container has a transparent background with HitTestBackground off, and it
        // places the two bars 8 apart.
        var containerPanel = new StackPanel
        {
            BackgroundColor = SKColors.Transparent,
            HitTestBackground = false,
            Orientation = Orientation.Horizontal,
            Spacing = 8f,
            ChildAlignment = LayoutAlignment.Start
        };
        containerPanel.AddChild(panel);
        containerPanel.AddChild(BuildWorkspaceBar(panelPadding, editBinding, insightsBinding, assetsBinding));

        return containerPanel;
    }

    /// <summary>
    /// Uses the same style as the main bar. It stores the three buttons in static fields for the
    /// bounds lookups and leaves any null binding as given.
    /// </summary>
    private static Panel BuildWorkspaceBar(int panelPadding, BooleanBinding editBinding, BooleanBinding insightsBinding, BooleanBinding assetsBinding)
    {
        var panel = new StackPanel
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.SidebarBackground),
            Orientation = Orientation.Horizontal,
            ChildAlignment = LayoutAlignment.Start,
            Padding = new Padding(panelPadding),
            CornerRadius = 4,
            Spacing = Settings.HUDSpacing
        };

        _insightsButton = ButtonExtensions.CreateHUDButton(
            "syrarix.UI.Core.Icons.HUD_Insights.svg",
            Strings.Insights_Label,
            insightsBinding);

        _editButton = ButtonExtensions.CreateHUDButton(
            "syrarix.UI.Core.Icons.HUD_Edit.svg",
            "Edit",
            editBinding);

        _assetsButton = ButtonExtensions.CreateHUDButton(
            "syrarix.UI.Core.Icons.HUD_Assets.svg",
            "Assets",
            assetsBinding);

        panel.AddChild(_insightsButton);
        panel.AddChild(_editButton);
        panel.AddChild(_assetsButton);

        return panel;
    }

    public static bool TryGetEditHudBounds(out RectangleF bounds)
    {
        return TryGetButtonHudBounds(_editButton, out bounds);
    }

    public static bool TryGetInsightsHudBounds(out RectangleF bounds)
    {
        return TryGetButtonHudBounds(_insightsButton, out bounds);
    }

    public static bool TryGetAssetsHudBounds(out RectangleF bounds)
    {
        return TryGetButtonHudBounds(_assetsButton, out bounds);
    }

    /// <summary>
    /// Returns false when the button is missing, disposed, or laid out below 1 unit in either
    /// dimension, such as before its first layout at 0x0. The final check is strict, so a button
    /// exactly 1 wide passes the first test but still returns false.
    /// </summary>
    private static bool TryGetButtonHudBounds(Button button, out RectangleF bounds)
    {
        bounds = RectangleF.Empty;
        if (button == null || button.IsDisposed || button.Bounds.Width < 1 || button.Bounds.Height < 1)
            return false;

        var origin = button.GetVisualPosition(PointF.Empty);
        bounds = new RectangleF(origin, button.Bounds.Size);
        return bounds.Width > 1 && bounds.Height > 1;
    }

    private static void UpdateAssistantTooltip()
    {
        if (_assistantButton == null || _assistantButton.IsDisposed)
            return;
        // Counts as blocked only when a service exists and reports the assistant capability
        // blocked. With no service, the tooltip stays "Assistant".
        var blocked = _authService?.IsCapabilityBlockedByOrganization(OrganizationCapability.Assistant) == true;
        _assistantButton.TooltipText = blocked ? "Assistant – blocked by your organization" : "Assistant";
    }

    /// <summary>
    /// Only switching opacity on has an effect, by forcing the map visible. Switching it off leaves
    /// the map as it is. The sender is expected to be a BooleanBinding.
    /// </summary>
    private static void OpacityBinding_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if ((sender as BooleanBinding).Active)
            _globalSettings.DisplayViewportMap.Active = true;
    }

    /// <summary>
    /// Same rule as the opacity handler: enabling map pan shows the map, and disabling it changes
    /// nothing.
    /// </summary>
    private static void MapPanBinding_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if ((sender as BooleanBinding).Active)
            _globalSettings.DisplayViewportMap.Active = true;
    }

    /// <summary>
    /// The search control edits LocationPlaceName. Typed text and its cancellation token are
    /// forwarded to LocationSearchHelper, tagged with the "Sidebar" source.
    /// </summary>
    private static Control CreateLocationSearchContent(IGeocodingService geocoder, Action<LocationResult> onSelect)
    {
        var panel = new SearchControl(
            _globalSettings.LocationPlaceName,
            startEditing: false
            )
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.FlyoutBackground),
            Padding = new Padding(6f, 4f),
            CornerRadius = 4,
            EnableDropShadow = true,
            DropDownMinWidth = Settings.FlyoutWidth,
            PlaceholderText = Strings.Location_Placeholder,
            SearchHandler = async (text, token) =>
                await LocationSearchHelper.SearchAsync(geocoder, "Sidebar", text, token)
        };

        panel.SelectionConfirmed += (s, result) =>
        {
            // Confirmed results that do not convert to a location are ignored. For a valid one,
            // the label is stored first, then site selection and the map are enabled, and then the
            // callback receives the location.
            if (LocationSearchHelper.TryGetLocationResult(result, out var loc))
            {
                _globalSettings.LocationPlaceName.Text = result.Label;
                // Activate site selection mode
                _globalSettings.SiteSelectionModeActive.Active = true;
                // Also enable the map overlay so the marker is visible
                _globalSettings.DisplayViewportMap.Active = true;
                onSelect?.Invoke(loc);
            }
        };


        // Deactivate search button when flyout closes
        panel.Disposed += async (s, e) =>
        {
            // The async handler returns at the delay, so the search button's binding is cleared
            // about 100 ms after disposal rather than during it.
            await Task.Delay(100);
            if (_searchBinding != null)
            {
                _searchBinding.Active = false;
            }
        };

        // Focus the search text box right away so users can start typing without
        // needing to click into the field after the flyout opens.
        SelectSearchTextAfterFlyoutOpens(panel);

        return panel;
    }

    /// <summary>
    /// With no synchronization context, editing starts at once. Otherwise a thread-pool
    /// continuation waits 50 ms, then posts StartEditing back to the captured context, and skips it
    /// if the flyout was disposed in the meantime.
    /// </summary>
    private static void SelectSearchTextAfterFlyoutOpens(SearchControl flyout)
    {
        // The Flyout measures its content after the debounce delay, so editing must
        // start after that layout pass instead of from the constructor.
        var context = SynchronizationContext.Current;
        if (context == null)
        {
            flyout.StartEditing();
            return;
        }

        Task.Delay(50).ContinueWith(_ =>
        {
            context.Post(_ =>
            {
                if (!flyout.IsDisposed)
                    flyout.StartEditing();
            }, null);
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// The slider edits MapOpacity within a 0 to 100 range and shows the value as a percent.
    /// </summary>
    private static Control CreateOpacitySliderContent()
    {
        var slider = new Slider(
            _globalSettings.MapOpacity.WithSliderSettingsLimits(0, 100, true))
        {
            HorizontalAlignment = HorizontalAlignment.Fill,
            DisplayUnit = new UnitBinding { Unit = Unit.Percent }
        };

        var sliderLabel = new Label(Strings.Opacity_Tooltip)
        {
            Font = LabelFont.Default,
            Alignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // OpacitySliderPanel is used instead of a plain StackPanel because it enforces the
        // flyout's minimum width and raises the Disposed event that resets the opacity button.
        var panel = new OpacitySliderPanel
        {
            Orientation = Orientation.Vertical,
            BackgroundColor = StyleManager.GetColor(ColorKey.FlyoutBackground),
            Padding = new Padding(6f, 4f),
            CornerRadius = 4,
            EnableDropShadow = true,
            Spacing = 10f,
            HorizontalAlignment = HorizontalAlignment.Fill
        };

        panel.AddChild(sliderLabel);
        panel.AddChild(slider);

        // Deactivate opacity button when flyout closes
        panel.Disposed += async (s, e) =>
        {
            // As with search, the opacity binding is cleared roughly 100 ms after the flyout is
            // disposed.
            await Task.Delay(100);
            if (_opacityBinding != null)
            {
                _opacityBinding.Active = false;
            }
        };

        return panel;
    }

    /// <summary>
    /// Uses the supplied bitmap if one is given, otherwise the embedded message icon, sized 18x18
    /// either way. Only the embedded Icon is tinted, so a supplied bitmap keeps its own colors. The
    /// tooltip shows with no delay.
    /// </summary>
    private static Button CreateAssistantButton(SKBitmap assistantIcon, string tooltipText)
    {
        Control iconControl;
        if (assistantIcon != null)
        {
            iconControl = new BitmapPanel
            {
                Bitmap = assistantIcon,
                BackgroundColor = SKColors.Transparent
            };
        }
        else
        {
            iconControl = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.HUD_Message.svg");
        }

        iconControl.FixedWidth = 18;
        iconControl.FixedHeight = 18;
        if (iconControl is Icon hudIcon)
            hudIcon.TintColor = StyleManager.GetColor(ColorKey.Icon);

        return new Button(iconControl)
        {
            FixedHeight = Settings.IconSize,
            FixedWidth = Settings.IconSize,
            Padding = new Padding(Settings.HUDSpacing),
            TooltipAnchor = Anchor.Left,
            TooltipDelay = 0,
            TooltipOffset = new SizeF(-10f, 0f),
            TooltipText = tooltipText
        };
    }
}


/// <summary>
/// A vertical or horizontal stack that never measures narrower than MinControlWidth and announces
/// its own disposal. For example, with a minimum of 240 and content measuring 150x80, the desired
/// size becomes 240x80.
/// </summary>
internal class OpacitySliderPanel : StackPanel
{
    public float MinControlWidth = Settings.FlyoutWidth;

    public event System.EventHandler Disposed;

    public override void Measure(SizeF availableSize)
    {
        base.Measure(availableSize);
        if (DesiredSize.Width < MinControlWidth)
            DesiredSize = new SizeF(MinControlWidth, DesiredSize.Height);
    }

    public override void Dispose()
    {
        // Subscribers are notified before base disposal runs, so they act while the panel's state
        // is still intact.
        Disposed?.Invoke(this, System.EventArgs.Empty);
        base.Dispose();
    }
}
