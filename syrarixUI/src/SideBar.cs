/*
 * Builds the horizontal HUD toolbar and wraps it in a transparent container. Most buttons toggle a
 * BooleanBinding from the global settings. Search and opacity sit inside the location split button
 * and open flyouts whose content is built by factory methods. When a flyout's content is disposed,
 * its private binding is reset after a short delay. Static fields hold the settings and those two
 * bindings for the handlers and factories, so Build must run before any of them. Turning on
 * opacity or map pan also forces the viewport map on.
 */
using System;
using System.Drawing;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using syrarix.UI.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using Strings = syrarix.Data.Strings;

namespace syrarix.UI;



public static class SideBar
{
    /// <summary>
    /// Assigns the static settings first, because the PropertyChanged handlers and flyout factories
    /// wired below read _globalSettings rather than the parameter. Then it creates the buttons,
    /// fills the location split button, adds the rest in a fixed order, optionally adds the test
    /// button, and returns the wrapper container.
    /// </summary>
    public static Panel Build(
        IGlobalSettings globalSettings, IGeocodingService geocoder,
        Action<LocationResult> onLocationSelected, int size, int panelPadding,
        BooleanBinding? insightsBinding = null, Action? onExportClicked = null, SKBitmap? assistantIcon = null,
        Action<RectangleF>? onAssistantClicked = null, Action? onSpawnWindowingTestPanel = null)
    {
        // Store reference for closures
        _globalSettings = globalSettings;

        StackPanel sideBar = new()
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.ControlBackground),
            Orientation = Orientation.Horizontal,
            ChildAlignment = LayoutAlignment.Center,
            Padding = new Padding(panelPadding),
            CornerRadius = 4,
            Spacing = Settings.HUDSpacing
        };

        // This split button is bound to DisplayViewportMap. Its dropdown holds the search, opacity
        // and pan buttons added below.
        SplitButton locationButton = ButtonExtensions.CreateHUDSplitButton("syrarix.UI.Core.Icons.Hud_Location.svg", Strings.Map_Action_Show, globalSettings.DisplayViewportMap);

        // Search Location Button
        _searchBinding = new BooleanBinding();
        // Bound to a private binding instead of a setting, so the flyout-disposal handler in
        // CreateLocationSearchContent can switch it off again.
        Button searchButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Hud_SearchLocation.svg", Strings.Search_Tooltip, _searchBinding);

        // Opacity Button with binding that triggers map visibility
        _opacityBinding = new BooleanBinding();
        // Turning opacity on also shows the viewport map. See OpacityBinding_PropertyChanged.
        _opacityBinding.PropertyChanged += OpacityBinding_PropertyChanged;
        Button opacityButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Hud_Opacity.svg", Strings.Opacity_Tooltip, _opacityBinding);

        // Pan Map Button - simple toggle
        Button panMapButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Hud_AdjustLocation.svg", Strings.Location_Action_Adjust, globalSettings.MapPanEnabled);

        // Also trigger map visibility when pan button is activated
        globalSettings.MapPanEnabled.PropertyChanged += MapPanBinding_PropertyChanged;

        // The lambda captures geocoder and onLocationSelected, so the search content created later
        // can use them without storing them in fields.
        searchButton.FlyoutContentFactory = () => CreateLocationSearchContent(geocoder, onLocationSelected);
        searchButton.FlyoutMinWidth = Settings.FlyoutWidth;
        searchButton.FlyoutAnchor = Anchor.Bottom;
        searchButton.FlyoutOffset = new (-10, 0);

        opacityButton.FlyoutContentFactory = CreateOpacitySliderContent;
        opacityButton.FlyoutAnchor = Anchor.Bottom;
        opacityButton.FlyoutMinWidth = Settings.FlyoutWidth;
        opacityButton.FlyoutOffset = new (-10, 0);

        // Add items to split button
        locationButton.AddItem(searchButton, null);
        locationButton.AddItem(opacityButton, null);
        locationButton.AddItem(panMapButton, null);

        // Analysis button
        Button analysisButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Hud_InspectResult.svg", Strings.Analysis_Action_Inspect, globalSettings.DisplayValueLabel);

        Button sampleToggleButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Hud_ShowSamplePoints.svg", Strings.Analysis_Option_ShowPoints, globalSettings.DisplayPointCloud);

        // Inspect Geometry Button
        Button inspectButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Hud_InspectGeometry.svg", Strings.InspectGeometry_Tooltip, globalSettings.InspectGeometry);

        // Expert mode button
        Button expertButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Hud_ExpertMode.svg", Strings.ExpertMode, globalSettings.ExpertMode);

        // Toggle syrarix view button (simple toggle, no dropdown)
        Button displaySyrarixViewButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Modifier_Eye.svg", Strings.DisplaySyrarixView_Tooltip,
            globalSettings.DisplaySyrarixView);

        // Site insights button
        Button insightsButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.Main_Insights.svg", "Site insights", insightsBinding);

        // Export button — opens the export popup. Uses a tooltip-only Button (no
        // BooleanBinding) so the control doesn't show a persistent active state when
        // the popup closes.
        Button exportButton = ButtonExtensions.CreateHUDButton("syrarix.UI.Core.Icons.HUD_Export.svg", "Export", null);
        // The callback is optional. With no onExportClicked, the click does nothing.
        exportButton.Clicked.Subscribe(_ => onExportClicked?.Invoke());

        Button tutorialButton = ButtonExtensions.CreateHUDButton(
            "syrarix.UI.Core.Icons.Hud_Tutorial.svg",
            TutorialContent.GetBody(
                "tutorial",
                "tutorial.sidebar.tutorial",
                TutorialStepBody.Tooltip,
                "Show the quick tour."),
            globalSettings.TutorialModeActive);

        Button assistantButton = CreateAssistantButton(assistantIcon, "Assistant");
        // Reports the button's on-screen rectangle grown by 2 on every side. For example, an 18×18
        // button at (100, 10) gives a rectangle at (98, 8) sized 22×22.
        assistantButton.Clicked.Subscribe(_ =>
        {
            var location = assistantButton.GetVisualPosition(PointF.Empty);
            var boundingBox = new RectangleF(location, assistantButton.Bounds.Size);
            boundingBox.Inflate(2, 2);
            onAssistantClicked?.Invoke(boundingBox);
        });

        // Add buttons to sidebar
        sideBar.AddChild(locationButton);
        sideBar.AddChild(analysisButton);
        sideBar.AddChild(sampleToggleButton);
        sideBar.AddChild(inspectButton);
        sideBar.AddChild(displaySyrarixViewButton);
        sideBar.AddChild(insightsButton);
        sideBar.AddChild(expertButton);
        sideBar.AddChild(exportButton);
        sideBar.AddChild(tutorialButton);
        sideBar.AddChild(assistantButton);

        // The test button appears only when the feature flag is on and a callback was supplied. It
        // is always placed last.
        if (FeatureFlags.WindowingTestPanelEnabled && onSpawnWindowingTestPanel != null)
        {
            Button spawnTestPanelButton = ButtonExtensions.CreateHUDButton(
                "syrarix.UI.Core.Icons.HUD_Message.svg",
                "Spawn windowing test panel",
                null);
            spawnTestPanelButton.Clicked.Subscribe(_ => onSpawnWindowingTestPanel());
            sideBar.AddChild(spawnTestPanelButton);
        }

        // Callers get this transparent wrapper, not the styled bar itself.
        StackPanel container = new()
        {
            BackgroundColor = SkiaSharp.SKColors.Transparent
        };
        container.AddChild(sideBar);
        return container;
    }

	/// <summary>
	/// Fires on any property change but acts only when Active is now true. Turning opacity off
	/// leaves the map as it is. A sender that is not a BooleanBinding is ignored.
	/// </summary>
	private static void OpacityBinding_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if ((sender as BooleanBinding)?.Active is true)
		{
			// When opacity button is activated, also show the map
			_globalSettings.DisplayViewportMap.Active = true;
		}
	}

	/// <summary>
	/// Same rule as the opacity handler. It is subscribed on globalSettings.MapPanEnabled by Build.
	/// </summary>
	private static void MapPanBinding_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if ((sender as BooleanBinding)?.Active is true)
		{
			// When map pan button is activated, show the map
			_globalSettings.DisplayViewportMap.Active = true;
		}
	}

	/// <summary>
	/// Marked non-null but only set by Build. Any handler or factory that runs before Build would
	/// dereference null.
	/// </summary>
	private static IGlobalSettings _globalSettings = null!;
	private static BooleanBinding? _searchBinding;
	private static BooleanBinding? _opacityBinding;

    /// <summary>
    /// Builds the search flyout content: a search control backed by the geocoder, with handlers
    /// that apply a confirmed location and reset the search toggle on disposal.
    /// </summary>
    private static Control CreateLocationSearchContent(IGeocodingService geocoder, Action<LocationResult> onSelect)
    {
        // Editing is not started here. SelectSearchTextAfterFlyoutOpens starts it once the flyout
        // is shown.
        SearchControl searchControl = new(_globalSettings.LocationPlaceName, startEditing: false)
        {
            BackgroundColor = StyleManager.GetColor(ColorKey.PanelBackground),
            Padding = new Padding(6, 4),
            CornerRadius = 4,
            EnableDropShadow = true,
            DropDownMinWidth = Settings.FlyoutWidth,
            PlaceholderText = Strings.Location_Placeholder,
            SearchHandler = async (text, token) => await LocationSearchHelper.SearchAsync(geocoder, "Sidebar", text, token)
        };

        // Acts only when the confirmed result converts to a LocationResult. It updates the place
        // name, enables site selection mode and shows the map before invoking the caller's
        // callback, so the callback sees the updated settings.
        searchControl.SelectionConfirmed += (s, result) =>
        {
            if (LocationSearchHelper.TryGetLocationResult(result, out LocationResult location))
            {                
				_globalSettings.LocationPlaceName.Text = result.Label;   
				_globalSettings.SiteSelectionModeActive.Active = true;

				_globalSettings.DisplayViewportMap.Active = true;

                onSelect?.Invoke(location);
            }
        };

        // Reset search binding when control is disposed (e.g., on next Draw)
        searchControl.Disposed += async (s, e) =>
        {
            // Small delay to avoid toggle-on race
            await Task.Delay(100);
            // The field is read after the delay, so this resets whichever search binding the most
            // recent Build created.
            if (_searchBinding != null)
            {
                _searchBinding.Active = false;
            }
        };

        SelectSearchTextAfterFlyoutOpens(searchControl);

        return searchControl;
    }

    /// <summary>
    /// Without a synchronization context, editing starts immediately. Otherwise it waits 50 ms on
    /// the thread pool, then posts StartEditing back to the captured context so the control is
    /// touched on its own thread.
    /// </summary>
    private static void SelectSearchTextAfterFlyoutOpens(SearchControl flyout)
    {
        SynchronizationContext? context = SynchronizationContext.Current;
        if (context is null)
        {
            flyout.StartEditing();
            return;
        }

        // The task is discarded on purpose. Nothing awaits it, and the continuation runs on the
        // default scheduler, not the UI context.
        _ = Task.Delay(50).ContinueWith(_ =>
        {
            context.Post(_ =>
            {
                // The flyout may have been closed and disposed during the 50 ms wait. In that case
                // editing is skipped.
                if (!flyout.IsDisposed)
                {
                    flyout.StartEditing();
                }
            }, null);
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Builds the opacity flyout: a label above a slider bound to MapOpacity and displayed in
    /// percent, in a vertical panel. Disposing the panel later switches the opacity toggle off.
    /// </summary>
    private static Control CreateOpacitySliderContent()
    {
        Slider opacitySlider = new(_globalSettings.MapOpacity)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayUnit = new UnitBinding { Unit = Unit.Percent }
        };

        Label label = new(Strings.Opacity_Tooltip)
        {
            Font = LabelFont.Default,
            Alignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };

        OpacitySliderPanel panel = new()
        {
            Orientation = Orientation.Vertical,
            BackgroundColor = StyleManager.GetColor(ColorKey.PanelBackground),
            Padding = new Padding(6, 4),
            CornerRadius = 4,
            EnableDropShadow = true,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.AddChild(label);
        panel.AddChild(opacitySlider);

        // Reset opacity binding when control is disposed (e.g., on next Draw)
        panel.Disposed += async (s, e) =>
        {
            // Small delay to avoid toggle-on race
            await Task.Delay(100);
            // As with search, this reads the field after the delay and resets the binding from the
            // latest Build.
            if (_opacityBinding != null)
            {
                _opacityBinding.Active = false;
            }
        };

        return panel;
    }

    /// <summary>
    /// Uses the supplied bitmap if there is one, otherwise the embedded message icon. The result is
    /// wrapped in a plain button with no binding, so it never shows an active state.
    /// </summary>
    private static Button CreateAssistantButton(SKBitmap? assistantIcon, string tooltipText)
    {
        Control iconElement = assistantIcon != null
            ? new BitmapPanel { Bitmap = assistantIcon, BackgroundColor = SKColors.Transparent, FixedWidth = 18, FixedHeight = 18 }
            : Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.HUD_Message.svg");
        // The size is set again here because the Icon branch has no size in an initializer. This
        // keeps both branches at 18×18.
        iconElement.FixedWidth = 18;
        iconElement.FixedHeight = 18;
        // Only the vector icon is tinted. A supplied bitmap keeps its own colors.
        if (iconElement is Icon icon)
        {
            icon.TintColor = StyleManager.GetColor(ColorKey.ButtonNormalIcon);
        }

        // The anchor and offset match the flyouts of the other HUD buttons. A delay of 0 shows the
        // tooltip at once.
        Button assistantButton = new(iconElement)
        {
            FixedHeight = Settings.IconSize,
            FixedWidth = Settings.IconSize,
            Padding = new Padding(Settings.HUDSpacing),
            TooltipAnchor = Anchor.Bottom,
            TooltipDelay = 0,
            TooltipOffset = new(-10, 0),
            TooltipText = tooltipText
        };

        return assistantButton;
    }
}
