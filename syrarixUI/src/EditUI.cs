/*
 * Builds a scrollable edit panel with a header row of toggle buttons, one per tab, above a frame
 * that shows the selected tab's content, and fades the panel backdrop to that tab's gradient
 * palette. Build fills a tab list, adding the terrain tab only when its feature flag is set. It
 * wires every button click to one shared switchTab closure. It also stores a title lookup in a
 * static field, so ActivateTab can switch tabs after Build has run. The last selected title is
 * kept in another static field and is restored on the next Build; ResetSessionState clears both
 * fields.
 */
using syrarix.Core;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

namespace syrarix.UI;

/// <summary>
/// Provides methods to build the edit UI.
/// </summary>
public static class EditUI
{
	/// <summary>
	/// Set by Build to a closure over that build's tabs. It is null before Build runs and after
	/// ResetSessionState, and in that case ActivateTab only records the title.
	/// </summary>
	private static Action<string> _activateTabByTitle;
/// <summary>
/// Title of the last selected tab, matched case-insensitively when Build chooses which tab opens
/// first.
/// </summary>
private static string _rememberedTabTitle;

	/// <summary>
	/// Activates a top-level edit tab by its visible title.
	/// </summary>
	/// <param name="title">The tab title to activate.</param>
	public static void ActivateTab(string title)
	{
		// Blank titles are ignored, so they never overwrite the remembered title.
		if(string.IsNullOrWhiteSpace(title))
		{
			return;
		}

		// The title is stored even when no tab matches, so a later Build can still open it.
		_rememberedTabTitle = title;
		_activateTabByTitle?.Invoke(title);
	}

	/// <summary>
	/// Resets session-scoped tab state applied outside the GiftWrap save inventory.
	/// </summary>
	internal static void ResetSessionState()
	{
		_rememberedTabTitle = null;
		_activateTabByTitle = null;
	}

	private static SKBlendMode SecondaryGradientBlend
	{
		get
		{
			return StyleManager.CurrentTheme.IsDarkMode ? SKBlendMode.Screen : SKBlendMode.Overlay;
		}
	}

	/// <summary>
	/// Two stops that fade from the color at the theme's alpha to the same color fully transparent;
	/// for example, GradientPair(255, 165, 0, 255, 120) starts at alpha 120 in dark mode and 255 in
	/// light mode.
	/// </summary>
	private static List<SKColor> GradientPair(byte r, byte g, byte b, byte lightAlpha, byte darkAlpha)
	{
		return new()
		{
			new(r, g, b, StyleManager.CurrentTheme.IsDarkMode ? darkAlpha : lightAlpha),
			new(r, g, b, 0)
		};
	}

	private static float GradientRadius(float lightRadius)
	{
		// In dark mode radii shrink to 70%; for example, 1.5 becomes 1.05.
		return StyleManager.CurrentTheme.IsDarkMode ? lightRadius * 0.7f : lightRadius;
	}

	private static SKPoint GradientCenter(float x, float lightY)
	{
		// In dark mode the centre's Y grows by 0.08; for example, 0.9 becomes 0.98.
		return new(x, StyleManager.CurrentTheme.IsDarkMode ? lightY + 0.08f : lightY);
	}

	/// <summary>
	/// Builds the edit UI.
	/// </summary>
	/// <param name="globalSettings">The global settings.</param>
	/// <param name="authService">The authentication service.</param>
	/// <param name="stackLogger">The logger service.</param>
	/// <param name="undoService">The undo service.</param>
	/// <param name="terrainPanel">The terrain panel.</param>
	/// <param name="vegetationPanel">The vegetation panel.</param>
	/// <param name="pointCloudPanel">The point cloud panel.</param>
	/// <returns>The constructed panel.</returns>
	public static Panel Build(
		IGlobalSettings globalSettings,
		IAuthService authService,
		IStackLogService stackLogger,
		IStackUndoService undoService,
		TerrainPanel terrainPanel,
		VegetationPanel vegetationPanel,
		PointCloudPanel pointCloudPanel)
	{
		var root = new EditContentPanel
		{
			BackgroundColor = StyleManager.GetColor(ColorKey.EnvironmentBackground),
			Padding = new(10),
			IsScrollable = true,
			EnableGradientDistortion = true,
			DistortionAmount = 0.9f,
			DistortionScale = 0.82f
		};

		// Header menu with toggle buttons for the tabs.
		var chromeHeader =
			new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 10,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Center,
				ChildAlignment = LayoutAlignment.Center
			};

		root.ChromeHeader = chromeHeader;
		root.AddChild(chromeHeader);

		// Content wrapper switches based on selection
		var contentWrapper = new TabContentFrame
		{
			Padding = new(0),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Top
		};
		root.AddChild(contentWrapper);

		// Tabs definition pairs
		var tabItems = new List<(TabPage Page, BooleanBinding ToggleBinding, BooleanBinding TutorialBinding)>();

		// The icon list below uses the same flag, so icon i stays paired with tab i.
		if(FeatureFlags.TerrainEnabled)
		{
			tabItems.Add((new()
			{
				Title = Strings.Terrain_Label,
				Content = terrainPanel,
				Gradients =
				[
					new()
					{
						Type = Panel.GradientType.Radial,
						Colors = GradientPair(255, 165, 0, 255, 120),
						Center = GradientCenter(0.22f, 0.9f),
						Radius = GradientRadius(1.5f),
						BlendMode = SKBlendMode.SrcOver
					},
					new()
					{
						Type = Panel.GradientType.Radial,
						Colors = GradientPair(255, 215, 0, 128, 45),
						Center = GradientCenter(0.62f, 0.7f),
						Radius = GradientRadius(0.8f),
						BlendMode = SecondaryGradientBlend
					}
				]
			}, null, null));
		}

		tabItems.Add((new()
		{
			Title = FeatureFlags.VegetationGeneratorsEnabled ? "Vegetation" : "Tree",
			Content = vegetationPanel,
			Gradients =
			[
				new()
				{
					Type = Panel.GradientType.Radial,
					Colors = GradientPair(60, 140, 50, 200, 110),
					Center = GradientCenter(0.3f, 0.95f),
					Radius = GradientRadius(1.4f),
					BlendMode = SKBlendMode.SrcOver
				},
				new()
				{
					Type = Panel.GradientType.Radial,
					Colors = GradientPair(100, 200, 80, 128, 40),
					Center = GradientCenter(0.62f, 0.7f),
					Radius = GradientRadius(0.8f),
					BlendMode = SecondaryGradientBlend
				}
			]
		}, null, null));

		tabItems.Add((new()
		{
			Title = "Point Cloud",
			Content = pointCloudPanel,
			Gradients =
			[
				new()
				{
					Type = Panel.GradientType.Radial,
					Colors = GradientPair(45, 155, 185, 190, 95),
					Center = GradientCenter(0.28f, 0.94f),
					Radius = GradientRadius(1.35f),
					BlendMode = SKBlendMode.SrcOver
				},
				new()
				{
					Type = Panel.GradientType.Radial,
					Colors = GradientPair(230, 190, 75, 120, 35),
					Center = GradientCenter(0.68f, 0.72f),
					Radius = GradientRadius(0.85f),
					BlendMode = SecondaryGradientBlend
				}
			]
		}, null, null));

		// Button indexes match tabItems indexes because the loop below adds one button per tab, in
		// order.
		List<Button> menuButtons = [];
		// A value of -1 means no tab is selected yet, so the first switch has no button to turn
		// off.
		int selectedIndex = -1;

		Action<int> switchTab = null;
		switchTab = idx =>
		{
			// Out-of-range indexes are ignored. This includes any call made before the buttons
			// exist.
			if(idx < 0 || idx >= menuButtons.Count)
			{
				return;
			}

			var button = menuButtons[idx];

			// Clicking the selected tab keeps it on.
			if(idx == selectedIndex)
			{
				// Re-selecting the current tab only forces its button back on; it does not reload
				// the content or restart the gradient.
				button.IsOn = true;
			}
			else
			{
				if(selectedIndex != -1)
				{
					menuButtons[selectedIndex].IsOn = false;
				}

				selectedIndex = idx;
				menuButtons[selectedIndex].IsOn = true;
				_rememberedTabTitle = tabItems[idx].Page.Title;

				// Smoothly animate the panel backdrop gradient to the selected tab's palette.
				var priorConfigs = new List<Panel.GradientConfig>(root.GradientConfigs);
				// The old configs are copied before Clear, so the transition still has the
				// previous palette to start from.
				root.GradientConfigs.Clear();
				root.GradientConfigs.AddRange(tabItems[idx].Page.Gradients);
				root.StartGradientTransition(priorConfigs);

				contentWrapper.SetContent(tabItems[idx].Page.Content);
				root.MarkDirty();
			}
		};

		_activateTabByTitle = title =>
		{
			// Takes the first tab whose title matches ignoring case; unknown titles do nothing.
			var tabIndex = tabItems.FindIndex(item => string.Equals(item.Page.Title, title, StringComparison.OrdinalIgnoreCase));
			if(tabIndex >= 0)
			{
				switchTab(tabIndex);
			}
		};

		List<Icon> menuIcons = [];
		if(FeatureFlags.TerrainEnabled)
		{
			// The order must match tabItems, because the button loop reads menuIcons[i].
			menuIcons.Add(Icon.FromEmbeddedResource($"{nameof(syrarix)}.{nameof(UI)}.{nameof(Core)}.Icons.Main_Terrain.svg"));
		}

		menuIcons.Add(Icon.FromEmbeddedResource($"{nameof(syrarix)}.{nameof(UI)}.{nameof(Core)}.Icons.Main_Biodiversity.svg"));
		menuIcons.Add(Icon.FromEmbeddedResource($"{nameof(syrarix)}.{nameof(UI)}.{nameof(Core)}.Icons.Hud_ShowSamplePoints.svg"));

		// Build toggle buttons using the per-tab toggle bindings.
		for(var i = 0; i < tabItems.Count; i++)
		{
			var icon = menuIcons[i];
			icon.TintColor = StyleManager.GetColor(ColorKey.TitleText);
			var toggleButton = new Button(icon, tabItems[i].ToggleBinding)
			{
				FixedHeight = 28,
				FixedWidth = 28,
				Padding = new(3),
				OffColor = SKColors.Transparent,
				IsToggle = true,
				TooltipText = tabItems[i].Page.Title,
				TooltipAnchor = Anchor.Top
			};

			// Each click handler gets its own copy of the index. Capturing i directly would give
			// every handler the loop's final value.
			var captured = i;
			toggleButton.Clicked.Subscribe(_ => switchTab(captured));

			menuButtons.Add(toggleButton);
			chromeHeader.AddChild(toggleButton);
		}

		// With only one tab the button row is hidden, but the selection logic still runs.
		chromeHeader.Visible = tabItems.Count > 1;

		// Initialize selection
		var rememberedTabIndex = tabItems.FindIndex(item => string.Equals(item.Page.Title, _rememberedTabTitle, StringComparison.OrdinalIgnoreCase));
		// Falls back to the first tab when no title is remembered or the title matches no tab, for
		// example "Tree" after the vegetation flag changes the title.
		if(rememberedTabIndex < 0)
		{
			rememberedTabIndex = 0;
		}

		// This must come after the buttons are built, because switchTab ignores indexes at or
		// beyond menuButtons.Count.
		switchTab(rememberedTabIndex);

		return root;
	}
}
