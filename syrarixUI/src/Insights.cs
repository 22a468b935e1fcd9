/*
 * Builds the Insights side panel: a location search, a design-year slider, view buttons, an AI
 * summary text and two climate radial charts whose construction is deferred until the panel's
 * EnsureChartsLoaded is called. Build's local functions are closures that share currentInsights,
 * the location-change flag and the two radial references. Event subscriptions on the settings and
 * the AI service keep those in sync, and each is removed through TrackDispose. Weather data
 * changes refresh the charts and write PNG exports next to the weather data path on a background
 * task. A complete AI insights snapshot also exports a world map with the site and its climate
 * analog pins.
 */
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;
using SkiaSharp;

namespace syrarix.UI;

/// <summary>
/// Panel that holds a chart-building callback and runs it at most once, on the first
/// EnsureChartsLoaded call.
/// </summary>
internal sealed class DeferredStartInsightsPanel : StackPanel
{
	/// <summary>
	/// Cleared after its single run so the closure and everything it captures can be released.
	/// </summary>
	private Action _loadCharts;

	private bool AreChartsLoaded { get; set; }

	public void SetChartsLoader(Action loadCharts)
	{
		_loadCharts = loadCharts;
	}

	/// <summary>
	/// The flag is set before the loader runs, so a nested call from inside the loader returns
	/// early. If this runs before SetChartsLoader, the flag is already true and a loader set later
	/// never runs.
	/// </summary>
	public void EnsureChartsLoaded()
	{
		if (AreChartsLoaded)
		{
			return;
		}

		AreChartsLoaded = true;
		_loadCharts?.Invoke();
		_loadCharts = null;
		// Children were replaced, so relayout is requested and the panel is marked for repaint.
		NeedsLayout?.Invoke();
		MarkDirty();
	}
}

public static class Insights
{
	public static Control Build(IGlobalSettings globalSettings, IGeocodingService geocoder, IAIService aiService, Action<LocationResult> onLocationSelected, IUsageLogger usageLogger = null, Action onOpenInsightsFlyout = null)
	{
		// Substitutes a no-op logger so every later Log call can skip null checks.
		usageLogger ??= NullUsageLogger.Instance;

		DeferredStartInsightsPanel panel = new DeferredStartInsightsPanel
		{
			DocumentationModuleSlug = "insights",
			Orientation = Orientation.Vertical,
			Spacing = 5,
			VerticalAlignment = VerticalAlignment.Top,
			Padding = new Padding(0)
		};

		SearchControl locationSearchControl = new SearchControl(globalSettings.LocationPlaceName)
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			FixedHeight = Settings.SliderHeight,
			BackgroundColor = StyleManager.GetColor(ColorKey.BackgroundStepLow),
			Padding = new Padding(10, 4),
			CornerRadius = 4f,
			EnableDropShadow = false,
			DropDownMinWidth = 300,
			PlaceholderText = Strings.Location_Placeholder
		}.WithDocumentationId("insights.location.search").WithExtendedTooltip();

		// Tags each geocoding request with the "Insights" origin for the duration of the call.
		// Each result's LocationResult is kept in Data so the SelectionConfirmed handlers can
		// pattern-match it.
		locationSearchControl.SearchHandler = async (text, token) =>
		{
			using var _ = GeocodingRequestContext.PushOrigin("Insights");
			var results = await geocoder.SearchAsync(text, token);
			return results.Select(r => new SearchResult { Label = r.Label, Data = r });
		};

		// Only selections carrying a LocationResult act. Climate data is switched on and the place
		// name updated before the caller's callback runs, and the viewport map is shown
		// afterwards.
		locationSearchControl.SelectionConfirmed += (s, result) =>
		{
			if (result.Data is LocationResult locationResult)
			{
				usageLogger.Log("Insights_LocationSelected");
				globalSettings.ClimateDataRequested.Active = true;
				globalSettings.LocationPlaceName.Text = result.Label;
				onLocationSelected?.Invoke(locationResult);
				globalSettings.DisplayViewportMap.Active = true;
			}
		};

		// View Switching Section
		Button toggleButton = new Button("Switch View")
		{
			HorizontalAlignment = HorizontalAlignment.Stretch
		}.WithDocumentationId("insights.view.switch").WithExtendedTooltip();

		// Hidden when no flyout callback is supplied, so the button never does nothing on click.
		Button openInsightsButton = new Button("Open insights")
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Visible = onOpenInsightsFlyout != null
		};
		openInsightsButton.Clicked.Subscribe(_ =>
		{
			usageLogger.Log("Insights_OpenFlyout");
			onOpenInsightsFlyout?.Invoke();
		});

		var heroActions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = Settings.ContentSpacing,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		heroActions.AddChild(toggleButton);
		heroActions.AddChild(openInsightsButton);

		panel.AddVerticalSpace(Settings.SpaceSingle);

		panel.AddChild(locationSearchControl);
		panel.AddDocumentedLabelAndSliderExtended("insights.settings.design-year", Strings.DesignYear_Label, globalSettings.ProjectionYear, null, 1f);

		panel.AddVerticalSpace(Settings.SpaceSingle);

		panel.AddChild(heroActions);

		panel.AddVerticalSpace(Settings.SpaceSingle);

		// AI Insights Section Header
		panel.AddChild(new Label("Site Analysis")
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Alignment = TextAlignment.Left,
			Font = LabelFont.SubHeader,
			Padding = new Padding(15, 5),
			IsEditable = false
		});

		// Initial summary text, identical to the last fallback in ApplyInsightsState.
		const string PreparingText = "Analyzing site conditions...";
		// Both stay null until BuildCharts runs, which is why every use of them checks for null.
		WeatherRadial weatherRadial = null;
		WeatherRadial windRadial = null;

		var summaryTextBlock = new syrarix.UI.Controls.TextBlock(PreparingText)
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Font = LabelFont.Default,
			Padding = new Padding(15, 5),
			LineHeightMultiplier = 1.3f,
			IsSelectable = true
		};
		
		panel.AddChild(summaryTextBlock);

		// Starts as the service's cached snapshot, is replaced by ApplyInsights and is set to null
		// when a new location is chosen.
		SiteInsightsSnapshot currentInsights = aiService.SiteInsights;

		// True from a location selection until the next weather data change. Charts built in that
		// window then show no data instead of the previous location's data.
		bool chartDataClearedForLocationChange = false;

		// A null or empty array counts as no data; either the daily or the hourly array is enough.
		bool HasWeatherData()
		{
			if (globalSettings.WeatherData is { Length: > 0 })
				return true;

			return globalSettings.HourlyWeatherData is { Length: > 0 };
		}

		bool IsAIClimateInsightsEnabled()
		{
			// A missing ClimateDataRequested setting counts as enabled.
			return globalSettings.ClimateDataRequested?.Active ?? true;
		}

		// Picks the summary text in priority order. Example: an empty summary with climate data
		// skipped shows the skipped message even if weather data exists; a non-empty summary
		// always wins.
		void ApplyInsightsState()
		{
			if (!string.IsNullOrEmpty(currentInsights?.Summary))
			{
				summaryTextBlock.Text = currentInsights.Summary;
				return;
			}

			if (!IsAIClimateInsightsEnabled())
			{
				summaryTextBlock.Text = "Climate data was skipped during setup. Weather charts and AI climate insights are unavailable for this project.";
				return;
			}

			if (!HasWeatherData())
			{
				summaryTextBlock.Text = "Waiting for weather data...";
				return;
			}

			summaryTextBlock.Text = "Analyzing site conditions...";
		}

		ApplyInsightsState();

		panel.AddVerticalSpace(Settings.SpaceSingle);

		StackPanel chartsHost = new StackPanel
		{
			Orientation = Orientation.Vertical,
			Spacing = 0,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		// Placeholder with the chart area's height; BuildCharts clears it.
		chartsHost.AddChild(new syrarix.UI.Controls.TextBlock("Preparing climate charts...")
		{
			FixedHeight = 180,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Font = LabelFont.Default,
			Padding = new Padding(15, 5),
			LineHeightMultiplier = 1.3f
		});
		panel.AddChild(chartsHost);

		// Returns null while the location-change flag is set, so new radials start empty.
		DailyWeather[] GetDisplayedClimateData()
		{
			return chartDataClearedForLocationChange ? null : globalSettings.WeatherData;
		}

		void SetRadialLinearMode(bool isLinear, bool animate = true)
		{
			if (weatherRadial is not null)
				weatherRadial.SetLinearMode(isLinear, animate);

			if (windRadial is not null)
				windRadial.SetLinearMode(isLinear, animate);
		}

		// Kept in a variable so the same delegate instance can be unsubscribed on dispose. Only
		// changes to "Active" re-apply the mode.
		PropertyChangedEventHandler linearModeChangedHandler = (_, e) =>
		{
			if (e.PropertyName == "Active")
				SetRadialLinearMode(globalSettings.WeatherRadialLinearMode.Active);
		};
		globalSettings.WeatherRadialLinearMode.PropertyChanged += linearModeChangedHandler;
		panel.TrackDispose(() =>
		{
			globalSettings.WeatherRadialLinearMode.PropertyChanged -= linearModeChangedHandler;
		});

		// Only flips the setting; the radials follow through linearModeChangedHandler.
		toggleButton.Clicked.Subscribe(_ =>
		{
			bool newMode = !globalSettings.WeatherRadialLinearMode.Active;
			globalSettings.WeatherRadialLinearMode.Active = newMode;
			usageLogger.Log("Insights_ToggleRadialLinearMode");
		});

		// Runs once through the panel's deferred loader. It replaces the placeholder with both
		// radials, then applies the current linear mode without animation so they appear already
		// in their final shape.
		void BuildCharts()
		{
			chartsHost.Children.Clear();

			// Weather Row
			StackPanel weatherRow = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Spacing = Settings.SpaceDouble,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Padding = new Padding(0)
			};

			var tempWrapper = new StackPanel
			{
				Spacing = 0f,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			tempWrapper.AddChild(CreateHeading("Temperature & Precipitation"));

			// Determine radial grid color based on current theme
			SKColor dynamicGridColor = StyleManager.CurrentTheme.IsDarkMode
				? new SKColor(180, 180, 180)
				: SKColors.Black;

			bool isLinear = globalSettings.WeatherRadialLinearMode.Active;
			
			weatherRadial = new WeatherRadial
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Padding = new Padding(15f, 0f, 15f, 0f),
				GridColor = dynamicGridColor
			};
			weatherRadial.SetData(GetDisplayedClimateData());
			
			tempWrapper.AddChild(weatherRadial);
			weatherRow.AddChild(tempWrapper);

			var windWrapper = new StackPanel
			{
				Spacing = 0f,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			windWrapper.AddChild(CreateHeading("Wind Patterns"));

			windRadial = new WeatherRadial
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VisualizationMode = WeatherRadialMode.WindRose,
				Padding = new Padding(15f, 0f, 15f, 0f),
				GridColor = dynamicGridColor
			};
			windRadial.SetData(GetDisplayedClimateData());
			
			windWrapper.AddChild(windRadial);
			weatherRow.AddChild(windWrapper);

			chartsHost.AddChild(weatherRow);

			// Called after both radials are assigned so SetRadialLinearMode reaches them.
			SetRadialLinearMode(isLinear, animate: false);

			UpdateInsightsVisibility();
		}

		panel.SetChartsLoader(BuildCharts);

		// Runs on every weather data change. It clears the location-change flag, pushes the new
		// daily data into any built radials, starts the background image export and updates the
		// text and visibility.
		void RefreshWeatherCharts()
		{
			chartDataClearedForLocationChange = false;
			weatherRadial?.SetData(globalSettings.WeatherData);
			windRadial?.SetData(globalSettings.WeatherData);
			SaveWeatherChartImages(globalSettings);
			ApplyInsightsState();
			UpdateInsightsVisibility();
		}

		Action climateDataChangedHandler = RefreshWeatherCharts;
		globalSettings.WeatherDataChanged += climateDataChangedHandler;
		panel.TrackDispose(() => globalSettings.WeatherDataChanged -= climateDataChangedHandler);

		// Content is hidden only when climate data was skipped and no weather data exists.
		void UpdateInsightsVisibility()
		{
			bool shouldShowInsightsContent = IsAIClimateInsightsEnabled() || HasWeatherData();
			toggleButton.Visible = shouldShowInsightsContent;
			chartsHost.Visible = shouldShowInsightsContent;
			panel.NeedsLayout?.Invoke();
			panel.MarkDirty();
		}

		// Re-evaluates the summary and visibility whenever climate data is switched on or off, for
		// example by the location selection handler.
		PropertyChangedEventHandler climateDataRequestedChangedHandler = (_, e) =>
		{
			if (e.PropertyName != "Active")
			{
				return;
			}

			ApplyInsightsState();
			UpdateInsightsVisibility();
		};
		globalSettings.ClimateDataRequested.PropertyChanged += climateDataRequestedChangedHandler;
		panel.TrackDispose(() => globalSettings.ClimateDataRequested.PropertyChanged -= climateDataRequestedChangedHandler);

		// Applies the initial visibility before the panel is first shown.
		UpdateInsightsVisibility();

		// Save World Map image once with the finalized pins
		void SaveWorldMapImage(syrarix.UI.Core.Controls.MapPin[] pinsToRender)
		{
			string path = globalSettings.WeatherDataPath;
			if (string.IsNullOrEmpty(path))
				return;

			_ = Task.Run(() =>
			{
				try
				{
					string dir = Path.GetDirectoryName(path);
					if (string.IsNullOrEmpty(dir))
						return;

					string name = Path.GetFileNameWithoutExtension(path);

					// Scale is 3840 / 960 = 4: layout uses 960x540 logical units and the image is
					// 3840x2160 pixels, both 16:9.
					int exportSize = 3840;
					float logicalSize = 960f;
					float scale = exportSize / logicalSize;

					float logicalWidth = logicalSize;
					float logicalHeight = logicalSize * 9f / 16f;

					int exportWidth = exportSize;
					int exportHeight = (int)(exportSize * 9f / 16f);

					// The theme is read when the task runs, not when the export was requested.
					bool isDarkMode = StyleManager.CurrentTheme.IsDarkMode;

					var worldMap = new syrarix.UI.Core.Controls.WorldMap
					{
						LandFillColor = isDarkMode ? new SKColor(70, 70, 70) : new SKColor(220, 220, 220),
						OutlineColor = isDarkMode ? new SKColor(100, 100, 100) : new SKColor(160, 160, 160),
						Padding = new Padding(10f, 5f)
					};

					// Pins must be set before ZoomToFitPins, and Measure and Arrange must run
					// before saving, because the map is not part of any visual tree.
					worldMap.SetPins(pinsToRender);
					worldMap.ZoomToFitPins();
					worldMap.Measure(new SizeF(logicalWidth, logicalHeight));
					worldMap.Arrange(new RectangleF(0, 0, logicalWidth, logicalHeight));
					worldMap.SaveAsImage(Path.Combine(dir, name + "_WorldMap.png"), exportWidth, exportHeight, scale);
				}
				catch { }
			});
		}
		// Stores the snapshot, refreshes the summary and builds the pin list. The red site pin is
		// always present; an analog pin is added only when that year's analog is non-null and
		// NoAnalogExists is false. The image is written only when saving is requested and the
		// snapshot is complete.
		void ApplyInsights(SiteInsightsSnapshot snapshot, bool saveImage)
		{
			currentInsights = snapshot;
			ApplyInsightsState();

			// Current Location (Red)
			var renderPins = new List<syrarix.UI.Core.Controls.MapPin>
			{
				new syrarix.UI.Core.Controls.MapPin
				{
					Latitude = globalSettings.Latitude,
					Longitude = globalSettings.Longitude,
					Color = SKColors.Red,
					Shape = syrarix.UI.Core.Controls.MapPinShape.Pin
				}
			};

			// 2050 Analog (Orange)
			if (currentInsights?.ClimateAnalog2050 is { NoAnalogExists: false } analog2050)
			{
				renderPins.Add(new syrarix.UI.Core.Controls.MapPin
				{
					Latitude = analog2050.Latitude,
					Longitude = analog2050.Longitude,
					Label = $"{analog2050.CityName} (2050)",
					Color = new SKColor(255, 140, 0),
					Shape = syrarix.UI.Core.Controls.MapPinShape.Circle
				});
			}

			// 2075 Analog (Dark Red)
			if (currentInsights?.ClimateAnalog2075 is { NoAnalogExists: false } analog2075)
			{
				renderPins.Add(new syrarix.UI.Core.Controls.MapPin
				{
					Latitude = analog2075.Latitude,
					Longitude = analog2075.Longitude,
					Label = $"{analog2075.CityName} (2075)",
					Color = new SKColor(139, 0, 0),
					Shape = syrarix.UI.Core.Controls.MapPinShape.Circle
				});
			}

			var pinsArray = renderPins.ToArray();

			if (saveImage && snapshot?.IsComplete == true)
			{
				SaveWorldMapImage(pinsArray);
			}
		}

		void OnCachedInsightsChanged(SiteInsightsSnapshot snapshot)
		{
			// A null or incomplete snapshot updates the text but never triggers the world map
			// export.
			bool saveImage = snapshot?.IsComplete ?? false;
			ApplyInsights(snapshot, saveImage);
		}

		Action<SiteInsightsSnapshot> siteInsightsChangedHandler = OnCachedInsightsChanged;
		aiService.SiteInsightsChanged += siteInsightsChangedHandler;
		panel.TrackDispose(() => aiService.SiteInsightsChanged -= siteInsightsChangedHandler);

		// Registered after the earlier SelectionConfirmed handler. It drops the old insights and
		// empties the charts until RefreshWeatherCharts supplies data for the new location.
		locationSearchControl.SelectionConfirmed += (s, result) =>
		{
			if (result.Data is LocationResult)
			{
				currentInsights = null;
				chartDataClearedForLocationChange = true;
				ApplyInsightsState();

				weatherRadial?.SetData(null);
				windRadial?.SetData(null);
			}
		};

		// Apply the cached insights without saving the world map image
		ApplyInsights(currentInsights, false);

		// Chart construction is still pending here; the caller triggers it through
		// EnsureChartsLoaded.
		return panel;
	}

	/// <summary>
	/// Does nothing without a weather data path. The arrays are read before Task.Run, so the export
	/// uses the data present at call time. Output files share the data file's base name with
	/// suffixes, and any exception is swallowed.
	/// </summary>
	private static void SaveWeatherChartImages(IGlobalSettings globalSettings)
	{
		string path = globalSettings.WeatherDataPath;
		if (string.IsNullOrEmpty(path))
			return;

		var currentWeather = globalSettings.WeatherData;
		var currentHourly = globalSettings.HourlyWeatherData;

		_ = Task.Run(() =>
		{
			try
			{
				string dir = Path.GetDirectoryName(path);
				if (string.IsNullOrEmpty(dir))
					return;

				string name = Path.GetFileNameWithoutExtension(path);
				
				// Radial charts are laid out at 500 logical units and exported at 2048 pixels, so
				// scale = 4.096.
				int exportSize = 2048;
				float logicalSize = 500f;
				float scale = exportSize / logicalSize;

				(int Width, int Height) GetLogicalLinearSize()
				{
					// Logical linear size: width = 500 × 1.75 = 875, height = (int)(875 ×
					// 0.06575342 + 60) = 117.
					int width = (int)(logicalSize * 1.75f);
					int height = (int)(width * 0.06575342f + 60f);
					return (width, height);
				}

				(int Width, int Height) GetExportLinearSize()
				{
					// Export linear size: width = 2048 × 1.75 × 4 = 14336, height = (int)(14336 ×
					// 0.06575342 + 60 × 4.096 × 4) = (int)(942.64 + 983.04) = 1925.
					int width = (int)(exportSize * 1.75f * 4f);
					int height = (int)(width * 0.06575342f + 60f * scale * 4f);
					return (width, height);
				}

				// Save Temperature Radial (2048x2048)
				string tempPath = Path.Combine(dir, name + "_Temperature.png");
				var tempRadial = new WeatherRadial();
				tempRadial.SetData(currentWeather);
				tempRadial.UpdateAnimation(10f);
				tempRadial.SaveAsImage(tempPath, exportSize, exportSize, scale);

				// Save Wind Radial (2048x2048)
				string windPath = Path.Combine(dir, name + "_Wind.png");
				var windRadial = new WeatherRadial { VisualizationMode = WeatherRadialMode.WindRose };
				windRadial.SetData(currentWeather);
				windRadial.UpdateAnimation(10f);
				windRadial.SaveAsImage(windPath, exportSize, exportSize, scale);

				// Save Daily Solar Envelope
				string solarPath = Path.Combine(dir, name + "_Solar.png");
				var solarRadial = new syrarix.UI.Core.Controls.YearlyDotRadial
				{
					Padding = new Padding(15f, 0f, 15f, 0f),
					InnerRadiusRatio = 0.2f
				};
				// Null when there is no hourly data; both solar images are then skipped.
				var solarVals = currentHourly?.Select(x => (float)x.GlobalHorizontalRadiation).ToArray();
				if (solarVals != null)
				{
					solarRadial.SetData(solarVals, null);
					solarRadial.SaveAsImage(solarPath, exportSize, exportSize, scale);
				}

				// Every chart below needs hourly data, so the export stops here without it.
				if (currentHourly == null)
					return;

				float[] windSpeedVals = currentHourly.Select(x => (float)x.WindSpeed).ToArray();
				float[] windAngleVals = currentHourly.Select(x => (float)x.WindDirection).ToArray();

				string windYearlyPath = Path.Combine(dir, name + "_WindYearly.png");
				var windYearlyRadial = new syrarix.UI.Core.Controls.YearlyDotRadial
				{
					Padding = new Padding(15f, 0f, 15f, 0f),
					InnerRadiusRatio = 0.2f,
					VisualizationMode = syrarix.UI.Core.Controls.YearlyDotRadialMode.WindRose
				};
				windYearlyRadial.SetData(windSpeedVals, windAngleVals);
				windYearlyRadial.SaveAsImage(windYearlyPath, exportSize, exportSize, scale);

				// One UTCI value per hourly record, passed to the UTCI heatmap radial without an
				// angle series.
				float[] utciVals = currentHourly.Select(h => (float)syrarix.Core.Weather.UtciCalculator.Calculate(h.DryBulbTemperature, h.WindSpeed, h.DryBulbTemperature, h.RelativeHumidity)).ToArray();
				string utciYearlyPath = Path.Combine(dir, name + "_UtciYearly.png");
				var utciYearlyRadial = new syrarix.UI.Core.Controls.YearlyDotRadial
				{
					Padding = new Padding(15f, 0f, 15f, 0f),
					InnerRadiusRatio = 0.2f,
					VisualizationMode = syrarix.UI.Core.Controls.YearlyDotRadialMode.UTCIHeatmap
				};
				utciYearlyRadial.SetData(utciVals, null);
				utciYearlyRadial.SaveAsImage(utciYearlyPath, exportSize, exportSize, scale);

				// Linear charts are laid out at logical size and exported at a 4x quality multiplier
				var (logicalLinearWidth, logicalLinearHeight) = GetLogicalLinearSize();
				var (linearWidth, linearHeight) = GetExportLinearSize();
				// The linear scale is 4.096 × 4 = 16.384, which maps the 875-unit logical width
				// onto 14336 pixels.
				float linearScale = scale * 4f;

				// Save Linear Daily Solar Envelope
				if (solarVals != null)
				{
					string solarLinearPath = Path.Combine(dir, name + "_SolarLinear.png");
					var solarLinearRadial = new syrarix.UI.Core.Controls.YearlyDotRadial
					{
						Padding = new Padding(15f, 0f, 15f, 0f),
						InnerRadiusRatio = 0.2f,
						IsLinear = true
					};
					solarLinearRadial.UpdateAnimation(100f);
					solarLinearRadial.SetData(solarVals, null);
					// Linear charts are measured at the logical linear size before saving; the
					// radial exports above are saved without this step.
					solarLinearRadial.Measure(new SizeF((float)logicalLinearWidth, (float)logicalLinearHeight));
					solarLinearRadial.SaveAsImage(solarLinearPath, linearWidth, linearHeight, linearScale);
				}

				// Save Linear Yearly Wind & UTCI charts
				string windLinearPath = Path.Combine(dir, name + "_WindYearlyLinear.png");
				var windLinearRadial = new syrarix.UI.Core.Controls.YearlyDotRadial
				{
					Padding = new Padding(15f, 0f, 15f, 0f),
					InnerRadiusRatio = 0.2f,
					VisualizationMode = syrarix.UI.Core.Controls.YearlyDotRadialMode.WindRose,
					IsLinear = true
				};
				windLinearRadial.UpdateAnimation(100f);
				windLinearRadial.SetData(windSpeedVals, windAngleVals);
				windLinearRadial.Measure(new SizeF((float)logicalLinearWidth, (float)logicalLinearHeight));
				windLinearRadial.SaveAsImage(windLinearPath, linearWidth, linearHeight, linearScale);

				string utciLinearPath = Path.Combine(dir, name + "_UtciYearlyLinear.png");
				var utciLinearRadial = new syrarix.UI.Core.Controls.YearlyDotRadial
				{
					Padding = new Padding(15f, 0f, 15f, 0f),
					InnerRadiusRatio = 0.2f,
					VisualizationMode = syrarix.UI.Core.Controls.YearlyDotRadialMode.UTCIHeatmap,
					IsLinear = true
				};
				utciLinearRadial.UpdateAnimation(100f);
				utciLinearRadial.SetData(utciVals, null);
				utciLinearRadial.Measure(new SizeF((float)logicalLinearWidth, (float)logicalLinearHeight));
				utciLinearRadial.SaveAsImage(utciLinearPath, linearWidth, linearHeight, linearScale);
			}
			catch { }
		});
	}

	/// <summary>
	/// Centered, non-editable subheader that BuildCharts places above each chart.
	/// </summary>
	internal static Control CreateHeading(string text) =>
		new Label(text)
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Alignment = TextAlignment.Center,
			Font = LabelFont.SubHeader,
			Padding = new Padding(15, 5),
			IsEditable = false
		};
}
