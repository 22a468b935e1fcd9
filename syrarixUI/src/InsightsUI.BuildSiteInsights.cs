/*
 * Builds the Site Insights page: an 80/20 report grid with a summary card (AI site summary,
 * climate-analog world map and caption) followed by yearly heatmaps, degree-day, wind rose, UTCI,
 * precipitation, comfort and narrative cards. The controls live in locals that start null and are
 * filled in as each card is built; the local functions below capture them, so event handlers are
 * subscribed only at the end, once every target exists. A weather change runs
 * UpdateWeatherDependentVisualizations, which fetches one microclimate frame from the cache,
 * redraws the charts, then re-renders text through OnUnitFormatChanged and OnSiteInsightsChanged.
 * Projection, UTCI and setpoint changes take narrower refresh paths. OnSummaryUnloaded removes
 * every subscription, and a menu action exports the charts as images plus a manifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using syrarix.Core;
using syrarix.Core.Ai;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.UI.Computer;
using syrarix.UI.Core;
using syrarix.UI.Core.Controls;
using syrarix.UI.Widgets;
using syrarix.UI.Controls;
using syrarix.UI.Prompts;

namespace syrarix.UI
{
	public static partial class InsightsUI
	{
		/// <summary>
		/// Fills outer with the finished grid. globalSettings is captured by every local function
		/// and handler declared here, so the page keeps reacting to it until summaryCard's Unloaded
		/// callback detaches them.
		/// </summary>
		public static void BuildSiteInsights(
			ResponsivePanel outer,
			GlobalSettings globalSettings)
		{
			// ============================================================
			// PAGE GRID
			// ============================================================

			var insightsGrid = Common.CreateReportGrid(
				columns: "80.0% 20.0%",
				rows: "Fill",
				columnSpacing: 8
			);

			// ============================================================
			// LEFT COLUMN CARD
			// ============================================================

			var summaryCard = new syrarix.UI.Core.StackPanel
			{
				Name = "InsightsSummary",
				Orientation = Orientation.Vertical,
				BackgroundColor = Common.ColorGreyLightest,
				Spacing = 1,
				Padding = new syrarix.UI.Core.Padding(0, 0, 0, 0)
			};

			insightsGrid.AddChild(summaryCard, column: 0, row: 0);

			// ------------------------------------------------------------
			// HEADER
			// ------------------------------------------------------------

			var header = new syrarix.UI.Core.StackPanel
			{
				Orientation = Orientation.Vertical,
				BackgroundColor = Common.ColorBrand3
			};


			var titleText = new syrarix.UI.Controls.TextBlock
			{
			Text = "Site Insights",
			Format = Common.T3,
			Align = Align.Center,
			TextColor = Color.White,
			Margin = Common.Padding10
			};
			header.AddChild(titleText);

			// The header is added before the body so that, in the vertical stack, the title bar
			// renders above the summary content.
			summaryCard.AddChild(header);

			// ------------------------------------------------------------
			// BODY
			// ------------------------------------------------------------

			var body = new syrarix.UI.Core.StackPanel
			{
				Orientation = Orientation.Vertical,
				BackgroundColor = Common.ColorGreyLightest,
				Padding = Common.Padding20
			};

			summaryCard.AddChild(body);

			// Currently displayed site insights – updated by OnSiteInsightsChanged().
			// Stored so the summary can be re-formatted when units change without
			// re-fetching from the AI service.
			SiteInsightsSnapshot currentInsights = null;
			// These locals start null and are assigned as the cards below are built. The local
			// functions read them when they run, not when they are declared, so any handler that
			// ran before its targets were assigned would dereference null. This is why the event
			// wiring comes after all cards exist.
			syrarix.UI.Controls.TextBlock summaryText = null;
			syrarix.UI.Controls.TextBlock climateAnalogExplanation = null;
			WorldMap worldMap = null;
			syrarix.UI.Controls.TextBlock[] projectionScenarioStatusTexts = null;
			syrarix.UI.Core.TextDropDown[] projectionScenarioDropDowns = null;
			// Records which unit system the heating and cooling setpoint bindings currently hold
			// their values in. Only UpdateDegreeDayThresholdUnits changes it, and it compares this
			// flag with the requested system to decide whether a conversion is needed.
			bool degreeDayThresholdsUseImperial = globalSettings == null || UseImperialUnits(globalSettings);
			NumericalBinding heatingSetpoint = null;
			NumericalBinding coolingSetpoint = null;
			// Set while UpdateDegreeDayThresholdUnits rewrites the setpoint bindings.
			// OnDegreeDaySetpointChanged checks it, so those programmatic writes are not taken as
			// user edits and the remembered Celsius values are not overwritten halfway through a
			// conversion.
			bool updatingDegreeDayThresholdUnits = false;
			DegreeDaysChart degreeDaysChart = null;
			BooleanBinding utciSunBlocked = null;
			BooleanBinding utciWindBlocked = null;
			WeatherRadial temperaturePrecipitationChart = null;
			Label windVelocityCardTitle = null;
			Label utciTemperatureCardTitle = null;
			Label precipitationCardTitle = null;
			Label precipitationChangeCardTitle = null;
			syrarix.UI.Controls.TextBlock sunlightNarrative = null;
			syrarix.UI.Controls.TextBlock sunlightInterventions = null;
			syrarix.UI.Controls.TextBlock windNarrative = null;
			syrarix.UI.Controls.TextBlock windInterventions = null;
			syrarix.UI.Controls.TextBlock microclimateNarrative = null;
			syrarix.UI.Controls.TextBlock microclimateInterventions = null;
			syrarix.UI.Controls.TextBlock precipitationNarrative = null;
			syrarix.UI.Controls.TextBlock precipitationInterventions = null;
			DesignRainfallView designRainfallView = null;
			NumericalBinding designDurationBinding = null;
			NumericalBinding designReturnPeriodBinding = null;
			syrarix.UI.Controls.TextBlock tempValue = null;
			syrarix.UI.Controls.TextBlock windValue = null;
			syrarix.UI.Controls.TextBlock rainValue = null;
			syrarix.UI.Controls.TextBlock humidityValue = null;
			syrarix.UI.Controls.TextBlock utciColdestSummary = null;
			syrarix.UI.Controls.TextBlock utciHottestSummary = null;
			// Holds the last result of UpdateUtciHeatmapData. OnUnitFormatChanged reuses these
			// arrays to reformat the UTCI extrema and stress table in the new units without
			// recomputing UTCI.
			float[] currentUtciValues = null;
			int[] currentColdUtciIndices = null;
			int[] currentHotUtciIndices = null;
			syrarix.UI.Controls.TextBlock extremeColdStressTimestamp = null;
			syrarix.UI.Controls.TextBlock veryStrongColdStressTimestamp = null;
			syrarix.UI.Controls.TextBlock strongColdStressTimestamp = null;
			syrarix.UI.Controls.TextBlock moderateColdStressTimestamp = null;
			syrarix.UI.Controls.TextBlock extremeHeatStressTimestamp = null;
			syrarix.UI.Controls.TextBlock veryStrongHeatStressTimestamp = null;
			syrarix.UI.Controls.TextBlock strongHeatStressTimestamp = null;
			syrarix.UI.Controls.TextBlock moderateHeatStressTimestamp = null;
			YearlyHeatmap sunlightHeatmap = null;
			YearlyHeatmap windVelocityHeatmap = null;
			YearlyHeatmap windDirectionHeatmap = null;
			YearlyHeatmap utciTemperatureHeatmap = null;
			YearlyHeatmap utciStressHeatmap = null;
			YearlyHeatmap precipitationHeatmap = null;
			YearlyHeatmap humidityHeatmap = null;
			YearlyHeatmap precipitationChangeHeatmap = null;
			StackPanel precipitationChangeCard = null;
			WindRoseChart yearlyWindRose = null;
			WindRoseChart seasonalWindRoses = null;
			WindRoseChart dailyWindRoses = null;
			CustomWindRosePanel customWindRoses = null;
			// One cache per built page. Get(globalSettings) returns the frame for the current
			// settings selection, and every path that needs weather reads it through the cache so
			// they all see the same view.
			MicroclimateWeatherFrameCache microclimateWeatherCache = new MicroclimateWeatherFrameCache();
			InsightWeatherFrame currentMicroclimateWeather = null;
			// These lists let OnUnitFormatChanged push the unit flag to every chart in one loop.
			// They are filled only after all cards are built, together with heatmapCharts, which
			// the export also uses to save and restore each heatmap's resolution and style.
			var heatmapCharts = new List<YearlyHeatmap>();
			var degreeDaysCharts = new List<DegreeDaysChart>();
			var windRoseCharts = new List<WindRoseChart>();

			syrarix.UI.Controls.TextBlock utciComfortValue = null;
			NumericalBinding utciComfortStartHour = null;
			NumericalBinding utciComfortEndHour = null;
			syrarix.UI.Controls.TextBlock weatherCoverageNote = null;

			// CurrentMicroclimateWeather centralizes the "viewed year" fallback
			// so UTCI, comfort-window, degree-day, narrative-generation, and
			// narrative-display paths all read from the same frame.
			InsightWeatherFrame CurrentMicroclimateWeather()
			{
				// Besides returning the frame, this refreshes the shared
				// currentMicroclimateWeather. Code that reads the field directly, such as
				// UpdateWeatherCoverageNote, therefore sees the frame most recently fetched by any
				// path.
				currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
				return currentMicroclimateWeather;
			}

			// Chooses the summary by priority. An AI summary wins; otherwise the text depends on
			// whether climate data is present, and if it is not, on whether site analysis was
			// skipped during setup. This only needs summaryText to be assigned, which happens at
			// the first call below.
			void UpdateSiteSummaryText()
			{
				if (!string.IsNullOrEmpty(currentInsights?.Summary))
				{
					// The raw AI summary is stored in currentInsights and formatted here with the
					// current unit flag, so a unit switch can reformat it without a new request to
					// the AI service.
					summaryText.Text = FormatSiteSummary(currentInsights.Summary, UseImperialUnits(globalSettings));
				}
				else if (HasClimateData(globalSettings))
				{
					summaryText.Text =
						"Climate data is available for this site. The charts below combine annual temperature, rain, wind, humidity, and analog-city signals so early design decisions can respond to the actual weather file rather than a generic climate label.";
				}
				else if (!ShouldRunSiteAnalysis(globalSettings))
				{
					summaryText.Text =
						"Climate data was skipped during setup. The detailed insight view is ready, but weather-driven charts and AI climate analogs are unavailable for this project.";
				}
				else if (!HasClimateData(globalSettings))
				{
					summaryText.Text =
						"Waiting for weather data. Once the climate package is available, this flyout can combine the summary, annual patterns, analog cities, and design prompts in one larger workspace.";
				}
				else
				{
					summaryText.Text =
						"Analyzing site conditions. This wide surface is prepared for richer explanations, comparisons, and chart-linked interaction as the insights pipeline expands.";
				}
			}

			// Also called with the already stored snapshot after weather refreshes, so the analog
			// caption and map pins follow changes in climate-data availability.
			// CreateEffectiveSiteInsights combines the settings with the incoming snapshot, and
			// the result becomes the new currentInsights.
			void OnSiteInsightsChanged(SiteInsightsSnapshot snapshot)
			{
				currentInsights = CreateEffectiveSiteInsights(globalSettings, snapshot);

				UpdateSiteSummaryText();
				climateAnalogExplanation.Text = BuildClimateAnalogExplanationText(globalSettings, currentInsights);

				var worldMapPins = BuildClimateAnalogPins(globalSettings, currentInsights, selectedOnly: false);
				worldMap.SetPins(worldMapPins);
				// Comparing with true treats a null snapshot the same as one that is not yet
				// complete.
				var hasCompleteAnalogs = currentInsights?.IsComplete == true;
				var hasProjectionClimateData = HasProjectionClimateData(globalSettings);
				// The loading overlay is cleared once analogs are complete, or when there is no
				// projection climate data to wait for. Otherwise it shows only while a
				// climate-data request is signalled and site analysis is enabled. The map zooms to
				// its pins only when there is a displayable analog.
				if (hasCompleteAnalogs || !hasProjectionClimateData)
				{
					worldMap.IsLoading = false;
					if (HasDisplayableClimateAnalog(currentInsights))
					{
						worldMap.ZoomToFitPins(factor: ClimateAnalogMapZoomOutFactor);
					}
				}
				else
				{
					worldMap.IsLoading = HasClimateDataRequestSignal(globalSettings) && ShouldRunSiteAnalysis(globalSettings);
				}
			}

			// Drives every projection status label from the settings. A missing loading binding
			// counts as not loading, and a blank status falls back to the default wording.
			void UpdateProjectionStatusText()
			{
				var loading = globalSettings.ProjectionScenarioLoading?.Active == true;
				var statusText = globalSettings.ProjectionScenarioStatus?.Text;

				if (string.IsNullOrWhiteSpace(statusText))
				{
					statusText = "Preparing climate projection data...";
				}

				foreach (var textBlock in projectionScenarioStatusTexts)
				{
					textBlock.Text = statusText;
					// Visibility is written, and layout requested, only when it actually changes.
					// Repeated status text updates therefore do not force a relayout each time.
					if (textBlock.Visible != loading)
					{
						textBlock.Visible = loading;
						textBlock.NeedsLayout?.Invoke();
					}
				}
			}

			void UpdateProjectionScenarioDropDowns()
			{
				// The scenario binding stores a double. It is rounded to the nearest index with
				// .NET's default to-even midpoint rule and then clamped: 2.4 and 2.5 both become
				// 2, and 2.6 becomes 3, before ClampIndex limits the result to the known
				// scenarios.
				var selectedIndex = ClimateProjectionScenarios.ClampIndex((int)Math.Round(globalSettings.ProjectionScenario.CurrentValue));
				foreach (var dropDown in projectionScenarioDropDowns)
				{
					dropDown.SelectedIndex = selectedIndex;
				}
			}

			// Returns early when the bindings are already in the requested system. Otherwise both
			// setpoints are read in the old unit before the flag flips. Flipping first would make
			// the old numbers be read as if they were already in the new unit.
			void UpdateDegreeDayThresholdUnits(bool useImperial)
			{
				if (degreeDayThresholdsUseImperial == useImperial)
				{
					return;
				}

				var heatingCelsius = ConvertDegreeDayThresholdToCelsius(heatingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
				var coolingCelsius = ConvertDegreeDayThresholdToCelsius(coolingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
				degreeDayThresholdsUseImperial = useImperial;
				updatingDegreeDayThresholdUnits = true;
				try
				{
					// The new binding is built from the converted value and the fixed bounds 0–25
					// for heating and 10–35 for cooling, expressed in the new unit. The finally
					// block resets the guard even if configuration throws; otherwise later user
					// edits to the setpoints would be ignored.
					ConfigureDegreeDayThresholdBinding(heatingSetpoint, heatingCelsius, 0.0, 25.0, useImperial);
					ConfigureDegreeDayThresholdBinding(coolingSetpoint, coolingCelsius, 10.0, 35.0, useImperial);
				}
				finally
				{
					updatingDegreeDayThresholdUnits = false;
				}
				// Redrawn after the flag flips, so the chart receives setpoints and a unit flag
				// that agree.
				UpdateDegreeDaysChart(CurrentMicroclimateWeather(), degreeDaysChart, heatingSetpoint, coolingSetpoint, degreeDayThresholdsUseImperial);
			}

			// Re-renders everything that shows units. It is also the text-refresh step at the end
			// of a weather refresh, so it reads the shared frame and the cached UTCI arrays rather
			// than recomputing them.
			void OnUnitFormatChanged()
			{
				var useImperial = UseImperialUnits(globalSettings);

				temperaturePrecipitationChart.UseImperialUnits = useImperial;
				foreach (var heatmap in heatmapCharts)
				{
					heatmap.UseImperialUnits = useImperial;
				}
				foreach (var chart in degreeDaysCharts)
				{
					chart.UseImperialUnits = useImperial;
				}
				foreach (var windRoseChart in windRoseCharts)
				{
					windRoseChart.UseImperialUnits = useImperial;
				}

				// Runs before the narratives so that the degree-day chart and setpoint bindings
				// have already switched units when text is rebuilt.
				UpdateDegreeDayThresholdUnits(useImperial);

				windVelocityCardTitle.Text = GetWindVelocityTitle(useImperial);
				utciTemperatureCardTitle.Text = GetUtciTemperatureTitle(useImperial);
				precipitationCardTitle.Text = GetPrecipitationTitle(useImperial);
				precipitationChangeCardTitle.Text = GetPrecipitationChangeTitle(useImperial);
				sunlightNarrative.Text = BuildSunlightNarrative(globalSettings);
				sunlightInterventions.Text = BuildSunlightInterventions(globalSettings);
				windNarrative.Text = BuildWindNarrative(globalSettings, useImperial);
				windInterventions.Text = BuildWindInterventions(globalSettings, useImperial);
				var microclimateWeather = CurrentMicroclimateWeather();
				// The bindings are named for blocking, so they are negated here: sun and wind are
				// included in UTCI only when their Blocked box is unchecked.
				microclimateNarrative.Text = BuildMicroclimateNarrative(microclimateWeather.Hourly, !utciSunBlocked.Active, !utciWindBlocked.Active, useImperial);
				microclimateInterventions.Text = BuildMicroclimateInterventions(microclimateWeather.Hourly, !utciSunBlocked.Active, !utciWindBlocked.Active, useImperial);
				// Computed once and shared between the precipitation narrative's companion view
				// and designRainfallView, so both reflect the same settings.
				var rainfallTable = DesignRainfallAnalyzer.ForSettings(globalSettings);
				precipitationNarrative.Text = BuildPrecipitationNarrative(globalSettings, useImperial);
				precipitationInterventions.Text = BuildPrecipitationInterventions(microclimateWeather.Daily, useImperial);
				designRainfallView.Update(rainfallTable, useImperial);
				UpdateMetrics(
					globalSettings,
					tempValue,
					windValue,
					rainValue,
					humidityValue,
					useImperial);

				// Uses the arrays saved by the last UTCI computation. Because
				// UpdateWeatherDependentVisualizations stores them before calling this method, the
				// text always matches the heatmaps it was computed with.
				UpdateUtciExtremaSummary(
					utciColdestSummary,
					utciHottestSummary,
					currentUtciValues,
					currentColdUtciIndices,
					currentHotUtciIndices,
					useImperial);

				UpdateUtciStressRepresentativeTable(
					extremeColdStressTimestamp,
					veryStrongColdStressTimestamp,
					strongColdStressTimestamp,
					moderateColdStressTimestamp,
					extremeHeatStressTimestamp,
					veryStrongHeatStressTimestamp,
					strongHeatStressTimestamp,
					moderateHeatStressTimestamp,
					currentUtciValues,
					useImperial);

				// Last, so a unit switch also reformats the stored AI summary.
				UpdateSiteSummaryText();
			}

			// Full refresh after new weather data or a climate-data request. The order matters:
			// frame and coverage note first, then charts, then the UTCI arrays that
			// OnUnitFormatChanged reads, and finally the map and status text.
			void UpdateWeatherDependentVisualizations()
			{
				var includeSun = utciSunBlocked.Active == false;
				var includeWind = utciWindBlocked.Active == false;

				// Refresh the selected microclimate frame before any per-chart
				// update so the heatmaps, UTCI strips, wind roses, design
				// rainfall, temperature/precipitation, yearly metrics, and the
				// microclimate narrative all reflect the same view.
				currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
				UpdateWeatherCoverageNote();

				temperaturePrecipitationChart.SetData(globalSettings.WeatherData);

				// The last argument is the monthly-resolution flag. This path passes false, while
				// the initial build derives it from the weather view mode.
				UpdateHeatmapData(
					globalSettings,
					sunlightHeatmap,
					windVelocityHeatmap,
					windDirectionHeatmap,
					utciTemperatureHeatmap,
					utciStressHeatmap,
					precipitationHeatmap,
					humidityHeatmap,
					includeSun,
					includeWind,
					false);
				// Receives the titles and the change card as well as the heatmaps, so it can
				// adjust them along with the precipitation data for the current frame.
				UpdatePrecipitationHeatmap(
					globalSettings,
					currentMicroclimateWeather.Hourly,
					precipitationHeatmap,
					precipitationChangeHeatmap,
					precipitationCardTitle,
					precipitationChangeCardTitle,
					precipitationChangeCard);
				// Returns the UTCI values plus the indices of the cold and hot hours. They are
				// kept in shared locals so later text updates can reuse them.
				var utciMapData = UpdateUtciHeatmapData(currentMicroclimateWeather.Hourly, utciTemperatureHeatmap, utciStressHeatmap, includeSun, includeWind);
				currentUtciValues = utciMapData.Values;
				currentColdUtciIndices = utciMapData.ColdIndices;
				currentHotUtciIndices = utciMapData.HotIndices;
				UpdateWindRoseData(globalSettings, yearlyWindRose, seasonalWindRoses, dailyWindRoses);
				// The custom wind rose panel reloads its own data; only the three standard wind
				// roses are fed explicitly above.
				customWindRoses.RefreshData();
				UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart, heatingSetpoint, coolingSetpoint, degreeDayThresholdsUseImperial);
				UpdateUtciComfortSummary(currentMicroclimateWeather.Hourly, utciComfortValue, utciComfortStartHour, utciComfortEndHour, includeSun, includeWind);

				// Narratives flip between TypicalYear and RepresentativeYears via the same frame
				// as the charts. OnUnitFormatChanged re-renders the same way.
				OnUnitFormatChanged();
				// Re-applies the stored snapshot rather than asking the AI service again. Pins,
				// loading state and caption can depend on whether climate data is now available.
				OnSiteInsightsChanged(currentInsights);
				UpdateProjectionStatusText();
			}

			// Narrower refresh for projection year or scenario changes and for the UTCI sun and
			// wind toggles. It redoes UTCI, precipitation, degree days, comfort and the dependent
			// text. It leaves out the radial chart, the other heatmaps, the wind roses, chart unit
			// flags and the AI map.
			void RefreshProjectionDependentVisualizations()
			{
				var includeSun = utciSunBlocked.Active == false;
				var includeWind = utciWindBlocked.Active == false;
				var useImperial = UseImperialUnits(globalSettings);

				// Fetched first, because every step below, including the coverage note, reads this
				// frame.
				currentMicroclimateWeather = microclimateWeatherCache.Get(globalSettings);
				UpdateWeatherCoverageNote();

				var utciMapData = UpdateUtciHeatmapData(currentMicroclimateWeather.Hourly, utciTemperatureHeatmap, utciStressHeatmap, includeSun, includeWind);
				currentUtciValues = utciMapData.Values;
				currentColdUtciIndices = utciMapData.ColdIndices;
				currentHotUtciIndices = utciMapData.HotIndices;
				UpdatePrecipitationHeatmap(
					globalSettings,
					currentMicroclimateWeather.Hourly,
					precipitationHeatmap,
					precipitationChangeHeatmap,
					precipitationCardTitle,
					precipitationChangeCardTitle,
					precipitationChangeCard);
				UpdateDegreeDaysChart(currentMicroclimateWeather, degreeDaysChart, heatingSetpoint, coolingSetpoint, degreeDayThresholdsUseImperial);
				UpdateUtciComfortSummary(currentMicroclimateWeather.Hourly, utciComfortValue, utciComfortStartHour, utciComfortEndHour, includeSun, includeWind);

				microclimateNarrative.Text = BuildMicroclimateNarrative(currentMicroclimateWeather.Hourly, includeSun, includeWind, useImperial);
				microclimateInterventions.Text = BuildMicroclimateInterventions(currentMicroclimateWeather.Hourly, includeSun, includeWind, useImperial);
				var rainfallTable = DesignRainfallAnalyzer.ForSettings(globalSettings);
				precipitationNarrative.Text = BuildPrecipitationNarrative(globalSettings, useImperial);
				precipitationInterventions.Text = BuildPrecipitationInterventions(currentMicroclimateWeather.Daily, useImperial);
				designRainfallView.Update(rainfallTable, useImperial);

				UpdateUtciExtremaSummary(utciColdestSummary, utciHottestSummary, currentUtciValues, currentColdUtciIndices, currentHotUtciIndices, useImperial);
				UpdateUtciStressRepresentativeTable(extremeColdStressTimestamp, veryStrongColdStressTimestamp, strongColdStressTimestamp, moderateColdStressTimestamp, extremeHeatStressTimestamp, veryStrongHeatStressTimestamp, strongHeatStressTimestamp, moderateHeatStressTimestamp, currentUtciValues, useImperial);
				UpdateProjectionStatusText();
			}

			// Uses the smaller of the two calendar-hour counts. The note shows only for a partial
			// year, above 0 and below 8,760 (365 × 24). For 8,000 hours it reads "8,000 of 8,760".
			// Both 0 and a full 8,760 hide it, though the text is still rewritten. The thousands
			// separator follows the current culture.
			void UpdateWeatherCoverageNote()
			{
				var settingsHourCount = CountCalendarHours(globalSettings.HourlyWeatherData);
				var frameHourCount = CountCalendarHours(currentMicroclimateWeather.Hourly);
				var usefulHourCount = Math.Min(settingsHourCount, frameHourCount);
				weatherCoverageNote.Visible = usefulHourCount > 0 && usefulHourCount < 8760;
				weatherCoverageNote.Text =
					$"Partial weather year: {usefulHourCount:N0} of 8,760 hours available. Missing hours appear as gaps; summaries use available observations.";
			}

			// Bindings raise PropertyChanged for several properties. Only a CurrentValue change
			// triggers the comparatively costly refresh.
			void OnProjectionYearChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
				{
					return;
				}

				RefreshProjectionDependentVisualizations();
			}
			// The dropdowns are resynced first because the scenario binding can be changed from
			// elsewhere, and each dropdown keeps its own selected index.
			void OnProjectionScenarioChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
				{
					return;
				}

				UpdateProjectionScenarioDropDowns();
				RefreshProjectionDependentVisualizations();
			}
			// Only the design rainfall view depends on duration and return period, so nothing else
			// is redrawn.
			void OnDesignRainfallSelectionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
				{
					return;
				}

				designRainfallView.Update(
					DesignRainfallAnalyzer.ForSettings(globalSettings),
					UseImperialUnits(globalSettings));
			}
			// Shared by the loading binding, which reports Active, and the status text, which
			// reports Text. Either name passes the filter.
			void OnProjectionScenarioStatusChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(BooleanBinding.Active) && e.PropertyName != nameof(ChangeableText.Text))
				{
					return;
				}

				UpdateProjectionStatusText();
			}
			// Any toggle of the request flag triggers the full weather refresh, which also updates
			// the map's loading state through OnSiteInsightsChanged.
			void OnClimateDataRequested(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(BooleanBinding.Active))
				{
					return;
				}

				UpdateWeatherDependentVisualizations();
			}
			// Toggling sun or wind blocking changes UTCI inputs, so UTCI and everything derived
			// from it is recomputed through the projection refresh path.
			void OnUtciScenarioChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(BooleanBinding.Active))
				{
					return;
				}

				RefreshProjectionDependentVisualizations();
			}
			// Moving the comfort window affects only the comfort summary, computed from the shared
			// frame with the current blocking toggles.
			void OnUtciComfortWindowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
				{
					return;
				}

				UpdateUtciComfortSummary(
					CurrentMicroclimateWeather().Hourly,
					utciComfortValue,
					utciComfortStartHour,
					utciComfortEndHour,
					includeSun: utciSunBlocked.Active == false,
					includeWind: utciWindBlocked.Active == false);
			}
			void OnUnitChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(ChangeableValue.Unit))
				{
					return;
				}

				OnUnitFormatChanged();
			}
			// Ignored while a unit conversion rewrites the setpoints. Otherwise the new values are
			// converted to Celsius with the current unit flag and stored in the class's static
			// fields, which are shared by every page built from this class, and the chart is
			// redrawn.
			void OnDegreeDaySetpointChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (updatingDegreeDayThresholdUnits || e.PropertyName != nameof(NumericalBinding.CurrentValue))
				{
					return;
				}

				_rememberedHeatingCelsius = ConvertDegreeDayThresholdToCelsius(heatingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
				_rememberedCoolingCelsius = ConvertDegreeDayThresholdToCelsius(coolingSetpoint.CurrentValue, degreeDayThresholdsUseImperial);
				UpdateDegreeDaysChart(CurrentMicroclimateWeather(), degreeDaysChart, heatingSetpoint, coolingSetpoint, degreeDayThresholdsUseImperial);
			}
			// Analog changes reported by the settings do not carry a snapshot, so the service's
			// current SiteInsights is re-read and passed through the same handler.
			void OnClimateAnalogsChangedLocal() => OnSiteInsightsChanged(globalSettings.aiService.SiteInsights);
			// Removes each subscription made at the end of the build, one for one. Without this,
			// the long-lived settings and service objects would keep invoking closures that hold
			// the controls of a page no longer shown.
			void OnSummaryUnloaded()
			{
				globalSettings.WeatherDataChanged -= UpdateWeatherDependentVisualizations;
				globalSettings.ProjectionYear.PropertyChanged -= OnProjectionYearChanged;
				globalSettings.ProjectionScenario.PropertyChanged -= OnProjectionScenarioChanged;
				designDurationBinding.PropertyChanged -= OnDesignRainfallSelectionChanged;
				designReturnPeriodBinding.PropertyChanged -= OnDesignRainfallSelectionChanged;
				globalSettings.ProjectionScenarioLoading.PropertyChanged -= OnProjectionScenarioStatusChanged;
				globalSettings.ProjectionScenarioStatus.PropertyChanged -= OnProjectionScenarioStatusChanged;
				globalSettings.ClimateDataRequested.PropertyChanged -= OnClimateDataRequested;
				utciSunBlocked.PropertyChanged -= OnUtciScenarioChanged;
				utciWindBlocked.PropertyChanged -= OnUtciScenarioChanged;
				utciComfortStartHour.PropertyChanged -= OnUtciComfortWindowChanged;
				utciComfortEndHour.PropertyChanged -= OnUtciComfortWindowChanged;
				globalSettings.UnitSystem.PropertyChanged -= OnUnitChanged;
				heatingSetpoint.PropertyChanged -= OnDegreeDaySetpointChanged;
				coolingSetpoint.PropertyChanged -= OnDegreeDaySetpointChanged;
				globalSettings.aiService.SiteInsightsChanged -= OnSiteInsightsChanged;
				globalSettings.ClimateAnalogsChanged -= OnClimateAnalogsChangedLocal;
			}

			// Hidden contextual menu on the summary card. Its single action runs the export local
			// function declared at the end, which captures the page's charts.
			var reportMenu = new MenuPanel
			{
				Type = MenuType.Contextual,
				MinimumHeight = 24,
				IsHidden = true
			};
			summaryCard.AddChild(reportMenu);
			reportMenu.AddMenuButton(
				name: "Export Site Information",
				action: (c, h) => ExportRegisteredReportCharts(globalSettings),
				hoverText: "Export all available report charts as PNG/JPEG files plus report_manifest.json, without topographic maps");

			// summaryText must be assigned before the UpdateSiteSummaryText call below, which
			// writes to it.
			summaryText = body.AddTextBlock(
				text: "",
				format: Common.T2
			);
			// Assigned here because UpdateWeatherCoverageNote writes to it on every refresh.
			weatherCoverageNote = body.AddTextBlock(
				text: "",
				format: Common.T1
			);

			UpdateSiteSummaryText();
			var worldMapBox = new Card
			{
				Name = "WorldMapViewport",
				BackgroundColor = Common.ColorGreyLighter,
				Padding = new syrarix.UI.Core.Padding(0),
				MinHeight = 200
			};
			worldMap = new WorldMap
			{
				BackgroundColor = ThemeDark,
				BorderColor = Common.ColorGreyLight,
				BorderWidth = 1,
				IsDraggable = false,
				CanZoom = true,
				LoadingText = "Researching climates...",
				LoadingColor = YellowColor
			};
			worldMapBox.AddChild(worldMap);
			body.AddChild(worldMapBox);
			// currentInsights is still null at this point. The service snapshot is applied by the
			// OnSiteInsightsChanged call near the end of the build.
			var worldMapPins = BuildClimateAnalogPins(globalSettings, currentInsights, selectedOnly: false);
			worldMap.SetPins(worldMapPins);
			if (HasClimateData(globalSettings))
			{
				// With climate data present, the loading overlay shows only while no pins exist
				// yet, a request is signalled, and site analysis is enabled.
				worldMap.IsLoading = worldMapPins.Length == 0 && HasClimateDataRequestSignal(globalSettings) && ShouldRunSiteAnalysis(globalSettings);
				worldMap.ZoomToFitPins(factor: ClimateAnalogMapZoomOutFactor);
			}
			// Must exist before any OnSiteInsightsChanged call, which overwrites this caption.
			climateAnalogExplanation = AddCaption(body,
				BuildClimateAnalogExplanationText(globalSettings, currentInsights),
				color: Common.ColorGreyMid);

			// One menu instance is attached to the sunlight, wind, precipitation, humidity and
			// precipitation-change heatmaps, so their year and scenario selections are the same
			// settings bindings. The two UTCI heatmaps use utciSunMenu instead.
			var projectionMenu = new MenuPanel
			{
				Type = MenuType.Contextual,
				MinimumHeight = 24,
				IsHidden = true
			};

			// The identifier includes globalSettings.Name, so these menu bindings are keyed per
			// project while the data is the shared ProjectionYear binding.
			var projectionYearDropDown = projectionMenu.AddDropDownMenu(
				name: "Year",
				binding: new IntegerBinding(
					identifier: $"Climate.ProjectionYear.{globalSettings.Name}",
					data: globalSettings.ProjectionYear,
					format: Common.THG));
			projectionMenu.AddMenuNewLine();

			var projectionScenarioDropDown = projectionMenu.AddDropDownMenu(
				name: "Scenario",
				binding: new EnumerationBinding(
					identifier: $"Climate.ProjectionScenario.{globalSettings.Name}",
					data: globalSettings.ProjectionScenario,
					format: Common.THG,
					offset: 60));
			projectionMenu.AddMenuNewLine();
			var projectionStatusText = projectionMenu.AddTextBlock("Preparing climate projection data...", format: Common.T1);
			projectionStatusText.Visible = false;
			// Wrapped in arrays so the update functions loop over every status label and dropdown.
			// The initial sync calls below need these arrays assigned first.
			projectionScenarioStatusTexts = new[] { projectionStatusText };
			projectionScenarioDropDowns = new[] { projectionScenarioDropDown };
			UpdateProjectionScenarioDropDowns();
			UpdateProjectionStatusText();
			var sunlightDemoCard = BuildYearlyHeatmapCardV(
				name: "Micro-climate Sunlight Heatmap",
				headerText: "Micro-climate Sunlight",
				description: "Rows are hours of the day and columns are days of the year. Brighter cells mean higher direct solar radiation.",
				heatmap: out sunlightHeatmap);
			sunlightHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			sunlightHeatmap.EnableIndexHighlighting = true;
			sunlightHeatmap.EnableSelection = false;
			// Lambdas rather than values, so the heatmap reads the live year and scenario each
			// time it asks.
			sunlightHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			sunlightHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			sunlightHeatmap.EnableProjectionPreviewNote();
			sunlightHeatmap.SetMenu(projectionMenu);
			insightsGrid.AddChild(sunlightDemoCard);

			var windVelocityDemoCard = BuildYearlyHeatmapCardV(
				name: "Micro-climate Wind Velocity Heatmap",
				headerText: "Micro-climate Wind Velocity",
				description: "Rows are hours of the day and columns are days of the year. Brighter cells mean higher wind speed in the weather file fields.",
				heatmap: out windVelocityHeatmap);
			windVelocityHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			windVelocityHeatmap.EnableIndexHighlighting = true;
			windVelocityHeatmap.EnableSelection = false;
			windVelocityHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			windVelocityHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			windVelocityHeatmap.EnableProjectionPreviewNote();
			windVelocityHeatmap.SetMenu(projectionMenu);
			insightsGrid.AddChild(windVelocityDemoCard);

			var windDirectionDemoCard = BuildYearlyHeatmapCardV(
				name: "Micro-climate Wind Direction Heatmap",
				headerText: "Micro-climate Wind Direction",
				description: "Rows are hours of the day and columns are days of the year. Colors are wind-direction compass bins, not ordinary low-to-high colors.",
				heatmap: out windDirectionHeatmap,
				usesCompassColorMap: true);
			windDirectionHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			windDirectionHeatmap.EnableIndexHighlighting = true;
			windDirectionHeatmap.EnableSelection = false;
			windDirectionHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			windDirectionHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			windDirectionHeatmap.EnableProjectionPreviewNote();
			windDirectionHeatmap.SetMenu(projectionMenu);
			insightsGrid.AddChild(windDirectionDemoCard);

			var precipitationDemoCard = BuildYearlyHeatmapCardV(
				name: "Micro-climate Precipitation Heatmap",
				headerText: "Micro-climate Precipitation",
				description: "Rows are hours of the day and columns are days of the year. The current map uses monthly precipitation scaled across the year.",
				heatmap: out precipitationHeatmap);
			precipitationHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			precipitationHeatmap.EnableIndexHighlighting = true;
			precipitationHeatmap.EnableSelection = false;
			precipitationHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			precipitationHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			precipitationHeatmap.EnableProjectionPreviewNote();
			precipitationHeatmap.SetMenu(projectionMenu);
			insightsGrid.AddChild(precipitationDemoCard);

			var humidityDemoCard = BuildYearlyHeatmapCardV(
				name: "Micro-climate Humidity Heatmap",
				headerText: "Micro-climate Humidity",
				description: "Rows are hours of the day and columns are days of the year. Brighter cells mean higher relative humidity; humidity is not temperature.",
				heatmap: out humidityHeatmap);
			humidityHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			humidityHeatmap.EnableIndexHighlighting = true;
			humidityHeatmap.EnableSelection = false;
			humidityHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			humidityHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			humidityHeatmap.EnableProjectionPreviewNote();
			humidityHeatmap.SetMenu(projectionMenu);
			insightsGrid.AddChild(humidityDemoCard);

			var utciTemperatureDemoCard = BuildYearlyHeatmapCardV(
				name: "UTCI Equivalent Temperature Heatmap",
				headerText: "UTCI Equivalent Temperature",
				description: "Rows are hours of the day and columns are days of the year. Blue shades show cool and cold UTCI temperatures, white is neutral, and red shades show warm and hot temperatures; sunlight and wind controls apply here.",
				heatmap: out utciTemperatureHeatmap);
			utciTemperatureHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			utciTemperatureHeatmap.EnableIndexHighlighting = true;
			utciTemperatureHeatmap.EnableSelection = false;
			utciTemperatureHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			utciTemperatureHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			utciTemperatureHeatmap.EnableProjectionPreviewNote();
			// Both UTCI heatmaps share this menu, so one pair of Sun Blocked and Wind Blocked
			// boxes controls both. The returned bindings are cast to BooleanBinding for the Active
			// checks and subscriptions used throughout.
			var utciSunMenu = new MenuPanel
			{
				Type = MenuType.Contextual,
				MinimumHeight = 24,
				IsHidden = true
			};
			utciSunBlocked = (BooleanBinding)utciSunMenu.AddCheckBoxMenu(
				name: "Sun Blocked",
				binding: utciSunMenu.AddBooleanBinding(
					identifier: $"UtciMap.SunBlocked.{globalSettings.Name}",
					format: Common.THG,
					type: ControlFlag.CheckBox));
			utciWindBlocked = (BooleanBinding)utciSunMenu.AddCheckBoxMenu(
				name: "Wind Blocked",
				binding: utciSunMenu.AddBooleanBinding(
					identifier: $"UtciMap.WindBlocked.{globalSettings.Name}",
					format: Common.THG,
					type: ControlFlag.CheckBox));
			utciTemperatureHeatmap.SetMenu(utciSunMenu);
			insightsGrid.AddChild(utciTemperatureDemoCard);

			var utciStressDemoCard = BuildYearlyHeatmapCardV(
				name: "UTCI Thermal Stress Categories",
				headerText: "UTCI Thermal Stress Categories",
				description: "Rows are hours of the day and columns are days of the year. Categories use the selected sunlight and wind scenario before classifying cold and heat stress.",
				heatmap: out utciStressHeatmap,
				usesDiscreteThermalStressMap: true);
			utciStressHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			utciStressHeatmap.EnableIndexHighlighting = true;
			utciStressHeatmap.EnableSelection = false;
			utciStressHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			utciStressHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			utciStressHeatmap.EnableProjectionPreviewNote();
			utciStressHeatmap.SetMenu(utciSunMenu);
			insightsGrid.AddChild(utciStressDemoCard);

			var precipitationChangeDemoCard = BuildYearlyHeatmapCardV(
				name: "Micro-climate Precipitation Change Heatmap",
				headerText: "Micro-climate Precipitation Change",
				description: "Amount of change applied hourly based on hours of day, days of year, and the precipitation projection cell at the viewed year and selected scenario.",
				heatmap: out precipitationChangeHeatmap);
			precipitationChangeHeatmap.TimeResolution = YearlyHeatmapTimeResolution.LiveHour;
			precipitationChangeHeatmap.EnableIndexHighlighting = true;
			precipitationChangeHeatmap.EnableSelection = false;
			// Uses a diverging ramp centred on zero, since this map shows change that can be
			// positive or negative.
			precipitationChangeHeatmap.UseCenteredDivergingColorRamp = true;
			precipitationChangeHeatmap.ProjectionYear = () => globalSettings.ProjectionYear.CurrentIntValue;
			precipitationChangeHeatmap.ProjectionScenario = () => globalSettings.ProjectionScenario.CurrentIntValue;
			precipitationChangeHeatmap.EnableProjectionPreviewNote();
			precipitationChangeHeatmap.SetMenu(projectionMenu);
			// Kept as a StackPanel so UpdatePrecipitationHeatmap can work with the card itself,
			// not only its heatmap.
			precipitationChangeCard = (StackPanel)precipitationChangeDemoCard;
			insightsGrid.AddChild(precipitationChangeDemoCard);

			// Returns the chart and both setpoint bindings through out parameters. The degree-day
			// handlers and unit conversion depend on all three.
			var degreeDaysCard = BuildDegreeDaysCard(
				globalSettings,
				out degreeDaysChart,
				out heatingSetpoint,
				out coolingSetpoint);
			insightsGrid.AddChild(degreeDaysCard);

			BuildWindRoseCards(
				insightsGrid,
				globalSettings,
				out yearlyWindRose,
				out seasonalWindRoses,
				out dailyWindRoses,
				out customWindRoses);

			// The order here is the order in which unit flags are pushed and in which export
			// snapshots and restores heatmap state.
			heatmapCharts.AddRange(new[]
			{
				sunlightHeatmap,
				windVelocityHeatmap,
				windDirectionHeatmap,
				precipitationHeatmap,
				humidityHeatmap,
				utciTemperatureHeatmap,
				utciStressHeatmap,
				precipitationChangeHeatmap
			});
			degreeDaysCharts.Add(degreeDaysChart);
			windRoseCharts.AddRange(new[] { yearlyWindRose, seasonalWindRoses, dailyWindRoses });

			// Initial card titles. The builders hand the title labels back through the titleChange
			// or descriptionChange callbacks, and OnUnitFormatChanged later replaces the text with
			// unit-specific titles.
			var windVelocityTitle = "Wind Velocity";
			var utciTemperatureTitle = "UTCI Temperature";
			var precipitationTitle = "Precipitation";
			var precipitationChangeTitle = "Precipitation Change";
			var useImperialUnits = UseImperialUnits(globalSettings);
			var temperaturePrecipitationCard = BuildWeatherRadialCapabilityCard(
				name: "Temperature and Precipitation Card",
				description: "Sun-to-sun climate polygons for temperature and rain, using the currently selected representative weather year unless a specific year or climate projection is chosen from this card's context menu.",
				globalSettings: globalSettings,
				radial: out temperaturePrecipitationChart);

			// The callback assigns the created label to windVelocityCardTitle. windVelocity is
			// kept only for the export.
			var windVelocityCard = BuildWindCardV(
				chartName: "Wind Velocity Card",
				chartDescription: "Daily, monthly, and annual hour-by-hour wind velocity clocks for selected sun-to-sun spans, averaged across year scope and climate projection selection.",
				titleChange: change => windVelocityCardTitle = change,
				titleText: windVelocityTitle,
				globalSettings: globalSettings,
				windVelocity: out var windVelocity);

			var stressCard = BuildUtciStressCardV(
				name: "UTCI Thermal Stress Categories Card",
				description: "Lists the hottest and coldest hours by outside temperature, showing how time of day, sunlight, shade, and wind exposure affect UTCI.",
				coldestSummary: out utciColdestSummary,
				hottestSummary: out utciHottestSummary);
			var utciTemperatureCard = BuildUtciStressRepresentativeCardV(
				name: "UTCI Temperature Card",
				description: "Shows representative interpolated timestamps for the coldest and hottest thermal-stress classifications. These are not exact hotspot minimum and maximum values.",
				descriptionChange: change => utciTemperatureCardTitle = change,
				descriptionText: utciTemperatureTitle,
				extremeColdTimestamp: out extremeColdStressTimestamp,
				veryStrongColdTimestamp: out veryStrongColdStressTimestamp,
				strongColdTimestamp: out strongColdStressTimestamp,
				moderateColdTimestamp: out moderateColdStressTimestamp,
				extremeHeatTimestamp: out extremeHeatStressTimestamp,
				veryStrongHeatTimestamp: out veryStrongHeatStressTimestamp,
				strongHeatTimestamp: out strongHeatStressTimestamp,
				moderateHeatTimestamp: out moderateHeatStressTimestamp);

			var precipitationCard = BuildPrecipitationCardV(
				name: "Precipitation Card",
				descriptionChange: change => precipitationCardTitle = change,
				descriptionText: precipitationTitle,
				barValueName: "Precipitation",
				currentValueText: "Current Value",
				currentDescriptionText: "Day Mean",
				yearlyValueText: "Yearly Mean",
				yearlyDescriptionText: "Yearly Mean",
				globalSettings: globalSettings,
				precipitation: out var precipitation,
				precipitationToday: out var precipitationToday);
			// The heatmap output is discarded. The export later finds this card's chart by the
			// path "Calendar Grid".
			var precipitationChangeSummaryCard = BuildPrecipitationChangeCardV(
				chartName: "Precipitation Change Card/Unused",
				chartDescription: "Monthly and annual check for days where the site data exceeds the selected precipitation map value.",
				titleChange: change => precipitationChangeCardTitle = change,
				titleText: precipitationChangeTitle,
				chartHeatmap: out _);
			// First fill of the heatmaps. Monthly resolution is used when the weather view is set
			// to representative years.
			UpdateHeatmapData(
				globalSettings,
				sunlightHeatmap,
				windVelocityHeatmap,
				windDirectionHeatmap,
				utciTemperatureHeatmap,
				utciStressHeatmap,
				precipitationHeatmap,
				humidityHeatmap,
				includeSunImpact: utciSunBlocked.Active == false,
				includeWindImpact: utciWindBlocked.Active == false,
				useMonthlyResolution: globalSettings.WeatherView?.CurrentValue == (double)WeatherViewMode.RepresentativeYears
			);
			insightsGrid.AddChild(temperaturePrecipitationCard);
			insightsGrid.AddChild(windVelocityCard);
			insightsGrid.AddChild(stressCard);
			insightsGrid.AddChild(utciTemperatureCard);
			insightsGrid.AddChild(precipitationCard);
			insightsGrid.AddChild(precipitationChangeSummaryCard);
			// The comfort value label is located by the child path "Content/Value", and the hour
			// bindings come from the result. The subscriptions at the end depend on both.
			var utciComfortCard = InsightsUI.BuildUtciComfortWindowCard(
				globalSettings,
				out var currentUtciComfortResult);
			insightsGrid.AddChild(utciComfortCard);
			utciComfortValue = (syrarix.UI.Controls.TextBlock)utciComfortCard.FindChildByPath("Content/Value");
			utciComfortStartHour = currentUtciComfortResult.StartHourBinding;
			utciComfortEndHour = currentUtciComfortResult.EndHourBinding;
			// Initial comfort summary from the shared frame, with the current blocking toggles.
			UpdateUtciComfortSummary(CurrentMicroclimateWeather().Hourly, utciComfortValue, utciComfortStartHour, utciComfortEndHour, utciSunBlocked.Active == false, utciWindBlocked.Active == false);

			var sunlightText = BuildSunlightNarrative(globalSettings);
			// Each narrative card returns its context and action text blocks through callbacks.
			// OnUnitFormatChanged and the projection refresh rewrite them later.
			var daylightScoreCard = BuildNarrativeCardH(
				name: "Daylight Score Card",
				context: sunlightText,
				contextChange: change => sunlightNarrative = change,
				action: BuildSunlightInterventions(globalSettings),
				actionChange: change => sunlightInterventions = change);
			insightsGrid.AddChild(daylightScoreCard);


			var windText = BuildWindNarrative(globalSettings, useImperialUnits);
			var windScoreCard = BuildNarrativeCardH(
				name: "Wind Score Card",
				context: windText,
				contextChange: change => windNarrative = change,
				action: BuildWindInterventions(globalSettings, useImperialUnits),
				actionChange: change => windInterventions = change);
			insightsGrid.AddChild(windScoreCard);


			// Each CurrentMicroclimateWeather call re-reads the cache and updates the shared
			// field, so the narrative and its interventions come from the same selection.
			var microclimateText = BuildMicroclimateNarrative(CurrentMicroclimateWeather().Hourly, utciSunBlocked.Active == false, utciWindBlocked.Active == false, useImperialUnits);
			var microClimateScoreCard = BuildNarrativeCardH(
				name: "Micro-climate Score Card",
				context: microclimateText,
				contextChange: change => microclimateNarrative = change,
				action: BuildMicroclimateInterventions(CurrentMicroclimateWeather().Hourly, utciSunBlocked.Active == false, utciWindBlocked.Active == false, useImperialUnits),
				actionChange: change => microclimateInterventions = change);
			insightsGrid.AddChild(microClimateScoreCard);
			// The view's duration and return-period bindings are kept so they can be subscribed to
			// at the end and detached on unload.
			designRainfallView = DesignRainfallAnalyzer.Build(globalSettings);
			designDurationBinding = designRainfallView.DurationBinding;
			designReturnPeriodBinding = designRainfallView.ReturnPeriodBinding;
			var precipitationText = BuildPrecipitationNarrative(globalSettings, useImperialUnits);

			var precipitationScoreCard = BuildNarrativeCardH(
				name: "Precipitation Score Card",
				context: precipitationText,
				contextChange: change => precipitationNarrative = change,
				action: BuildPrecipitationInterventions(CurrentMicroclimateWeather().Daily, useImperialUnits),
				actionChange: change => precipitationInterventions = change);
			insightsGrid.AddChild(precipitationScoreCard);
			insightsGrid.AddChild(designRainfallView.Card);

			// ============================================================
			// RIGHT COLUMN
			// ============================================================

			// CUSTOM WIND ROSE CARD
			// Only landscape band is exposed, per design.
			customWindRoses.Portrait = false;
			// The custom wind roses card is added after the narrative and design rainfall cards.
			insightsGrid.AddChild(customWindRoses);

			// ============================================================
			// ADD GRID
			// ============================================================

			outer.AddChild(insightsGrid);

			// Keep the tallest card in a row equal to its siblings.
			LinkRowHeights(
				insightsGrid,
				sunlightDemoCard,
				windVelocityDemoCard,
				windDirectionDemoCard,
				precipitationDemoCard,
				humidityDemoCard,
				utciTemperatureDemoCard,
				utciStressDemoCard,
				precipitationChangeDemoCard);
			// Row group for the summary chart cards, kept separate from the heatmap group above.
			LinkRowHeights(
				insightsGrid,
				temperaturePrecipitationCard,
				windVelocityCard,
				stressCard,
				utciTemperatureCard,
				precipitationCard);
			LinkRowHeights(
				insightsGrid,
				daylightScoreCard,
				windScoreCard,
				microClimateScoreCard,
				precipitationScoreCard);

			// Subscribed only now, after every control a handler touches has been assigned.
			globalSettings.WeatherDataChanged += UpdateWeatherDependentVisualizations;
			globalSettings.ProjectionYear.PropertyChanged += OnProjectionYearChanged;
			globalSettings.ProjectionScenario.PropertyChanged += OnProjectionScenarioChanged;
			designDurationBinding.PropertyChanged += OnDesignRainfallSelectionChanged;
			designReturnPeriodBinding.PropertyChanged += OnDesignRainfallSelectionChanged;
			globalSettings.ProjectionScenarioLoading.PropertyChanged += OnProjectionScenarioStatusChanged;
			globalSettings.ProjectionScenarioStatus.PropertyChanged += OnProjectionScenarioStatusChanged;
			globalSettings.ClimateDataRequested.PropertyChanged += OnClimateDataRequested;
			utciSunBlocked.PropertyChanged += OnUtciScenarioChanged;
			utciWindBlocked.PropertyChanged += OnUtciScenarioChanged;
			utciComfortStartHour.PropertyChanged += OnUtciComfortWindowChanged;
			utciComfortEndHour.PropertyChanged += OnUtciComfortWindowChanged;
			globalSettings.UnitSystem.PropertyChanged += OnUnitChanged;
			heatingSetpoint.PropertyChanged += OnDegreeDaySetpointChanged;
			coolingSetpoint.PropertyChanged += OnDegreeDaySetpointChanged;
			globalSettings.aiService.SiteInsightsChanged += OnSiteInsightsChanged;
			globalSettings.ClimateAnalogsChanged += OnClimateAnalogsChangedLocal;
			// Called after the subscriptions and before the current snapshot is read, so anything
			// these calls raise reaches the handlers above.
			globalSettings.aiService.DequeueSiteInsightStatus();
			globalSettings.PollBackgroundStatus();
			// Assignment rather than +=, so this page's cleanup replaces any earlier Unloaded
			// callback on summaryCard.
			summaryCard.Unloaded = OnSummaryUnloaded;
			// Sets currentInsights from the service before the full refresh, which re-applies that
			// stored snapshot at its own end.
			OnSiteInsightsChanged(globalSettings.aiService.SiteInsights);
			UpdateWeatherDependentVisualizations();

			// Writes the selected charts as images plus report_manifest.json. A null directory
			// from ResolveReportExportDirectory ends the export before anything is touched.
			void ExportRegisteredReportCharts(GlobalSettings globalSettings)
			{
				var outputDirectory = ResolveReportExportDirectory(globalSettings, reportMenu, includeMap: false);
				if (outputDirectory == null)
				{
					return;
				}

				// Each heatmap's resolution and style are captured before any change, so the
				// finally block can restore them even if a save throws.
				var heatmapStates = heatmapCharts
					.Select(h => (heatmap: h, resolution: h.TimeResolution, style: h.ReportStyle))
					.ToList();

				try
				{
					Directory.CreateDirectory(outputDirectory);
					var context = new SiteInfoBuildContext("PNG", overwrite: true) { Selection = Selection(globalSettings) };

					// An empty selection means everything: every chart kind is exported.
					var selectedCharts = context.Selection.SelectedChartKinds.Count > 0
						? context.Selection.SelectedChartKinds
						: GetAllSiteInfoChartKinds().ToHashSet();

				// Footers select the full report style; otherwise the compact style is used.
				var reportStyle = context.Decorations.Footers
					? ChartReportStyle
					: ChartReportCompact;

				var transparentBackground = context.Decorations.Transparent;
				var includeTitle = context.Decorations.Titles;
				var useImperialUnits = UseImperialUnits(globalSettings);
				var exportedPaths = new Dictionary<SiteInfoChartKind, string>();
				int index = 1;

				// The counter advances only when indexed names are on, and only for charts that
				// pass the kind filter. The first saved chart becomes
				// "01-Temperature_Precipitation.png", and padding keeps two digits up to 99.
				string NameFor(string name) => context.IndexedFileNames ? $"{index++:00}-{name}.png" : $"{name}.png";

				// Skips kinds not in the selection. Otherwise it applies the report style where
				// the chart supports it (wind roses only for the CommonWindCoverage kind) and
				// saves at the given pixel size. exportedPaths is keyed by kind, so when several
				// images share a kind, such as the heatmaps, only the last path is recorded.
				void Save(SiteInfoChartKind kind, syrarix.UI.Core.Control chart, string name, int width, int height)
				{
					if (!selectedCharts.Contains(kind))
					{
						return;
					}

					if (chart is syrarix.UI.Core.WeatherRadial weatherRadial)
					{
						weatherRadial.ReportStyle = reportStyle;
					}
					if (chart is WindRoseChart windRoseChart && kind == SiteInfoChartKind.CommonWindCoverage)
					{
						windRoseChart.ReportStyle = reportStyle;
					}
					if (chart is YearlyHeatmap heatmap)
					{
						heatmap.ReportStyle = reportStyle;
					}

					var path = Path.Combine(outputDirectory, NameFor(name));
					SaveChartAsPng(
						chart,
						path,
						width,
						height,
						2f,
						transparentBackground: transparentBackground,
						documentTitle: includeTitle ? GetExportTitle(kind, useImperialUnits) : null);
					exportedPaths[kind] = path;
				}

				Save(SiteInfoChartKind.TemperaturePrecipitation, temperaturePrecipitationChart, "Temperature_Precipitation", 850, 850);
				Save(SiteInfoChartKind.WindVelocity, windVelocity, "Wind_Velocity", 850, 850);
				// Reaches into the card's content for its first Stress control. If none is found,
				// First throws and the catch below ends the whole export, skipping the remaining
				// images and the manifest.
				Save(SiteInfoChartKind.UtciTemperature, ((syrarix.UI.Core.StackPanel)((Card)utciTemperatureCard).Content).GetChildren().OfType<syrarix.UI.Core.Controls.Stress>().First(), "UTCI_Temperature", 850, 850);
				Save(SiteInfoChartKind.Precipitation, ((syrarix.UI.Core.StackPanel)((Card)precipitationCard).Content).GetChildren().OfType<syrarix.UI.Core.Controls.BarGrid>().First(), "Precipitation", 850, 850);
				Save(SiteInfoChartKind.PrecipitationChange, precipitationChangeSummaryCard.FindChildByPath("Calendar Grid") as syrarix.UI.Core.Controls.TimeGrid, "Precipitation_Change", 1400, 400);
				Save(SiteInfoChartKind.DesignRainfall, ((syrarix.UI.Core.StackPanel)((Card)designRainfallView.Card).Content).GetChildren().OfType<IdfCurveChart>().First(), "Design_Rainfall", 1279, 640);
				Save(SiteInfoChartKind.DailyMeteograms, dailyWindRoses, "Daily_Meteograms", 900, 900);
				Save(SiteInfoChartKind.YearlyHeatmaps, sunlightHeatmap, "Sunlight_Heatmap", 1400, 500);
				Save(SiteInfoChartKind.YearlyHeatmaps, windVelocityHeatmap, "Wind_Velocity_Heatmap", 1400, 500);
				Save(SiteInfoChartKind.YearlyHeatmaps, windDirectionHeatmap, "Wind_Direction_Heatmap", 1400, 500);
				Save(SiteInfoChartKind.YearlyHeatmaps, utciTemperatureHeatmap, "UTCI_Temperature_Heatmap", 1400, 500);
				Save(SiteInfoChartKind.YearlyHeatmaps, utciStressHeatmap, "UTCI_Stress_Heatmap", 1400, 500);
				Save(SiteInfoChartKind.YearlyHeatmaps, precipitationHeatmap, "Precipitation_Heatmap", 1400, 500);
				Save(SiteInfoChartKind.YearlyHeatmaps, humidityHeatmap, "Humidity_Heatmap", 1400, 500);
				Save(SiteInfoChartKind.MonthlyHeatingCooling, degreeDaysChart, "Monthly_Heating_Cooling", 1400, 600);

				// Custom ranges are numbered from 1, and each builds a fresh plot rather than
				// reusing an on-screen chart.
				var rangeIndex = 1;
				foreach (var range in context.Ranges)
				{
					Save(SiteInfoChartKind.CustomRanges, BuildCustomWindRosePlot(globalSettings, range, rangeIndex), $"custom_range_{rangeIndex}", 900, 900);
					rangeIndex++;
				}

				// Twenty-five extra images: five heatmaps, each saved at the same five
				// resolutions. All are recorded under the YearlyHeatmaps kind.
				var coverageSteps = new (string name, YearlyHeatmap heatmap, YearlyHeatmapTimeResolution resolution)[]
				{
					("sunlight_hourly_monthly", sunlightHeatmap, YearlyHeatmapTimeResolution.HourlyAverage),
					("sunlight_monthly", sunlightHeatmap, YearlyHeatmapTimeResolution.MonthlyAverage),
					("sunlight_annual_1", sunlightHeatmap, YearlyHeatmapTimeResolution.ClimateHourlyAverage),
					("sunlight_annual_12", sunlightHeatmap, YearlyHeatmapTimeResolution.BiMonthlyAverage),
					("sunlight_annual_24", sunlightHeatmap, YearlyHeatmapTimeResolution.AnnualHourlyAverage),
					("precipitation_hourly_monthly", precipitationHeatmap, YearlyHeatmapTimeResolution.HourlyAverage),
					("precipitation_monthly", precipitationHeatmap, YearlyHeatmapTimeResolution.MonthlyAverage),
					("precipitation_annual_1", precipitationHeatmap, YearlyHeatmapTimeResolution.ClimateHourlyAverage),
					("precipitation_annual_12", precipitationHeatmap, YearlyHeatmapTimeResolution.BiMonthlyAverage),
					("precipitation_annual_24", precipitationHeatmap, YearlyHeatmapTimeResolution.AnnualHourlyAverage),
					("humidity_hourly_monthly", humidityHeatmap, YearlyHeatmapTimeResolution.HourlyAverage),
					("humidity_monthly", humidityHeatmap, YearlyHeatmapTimeResolution.MonthlyAverage),
					("humidity_annual_1", humidityHeatmap, YearlyHeatmapTimeResolution.ClimateHourlyAverage),
					("humidity_annual_12", humidityHeatmap, YearlyHeatmapTimeResolution.BiMonthlyAverage),
					("humidity_annual_24", humidityHeatmap, YearlyHeatmapTimeResolution.AnnualHourlyAverage),
					("wind_hourly_monthly", windVelocityHeatmap, YearlyHeatmapTimeResolution.HourlyAverage),
					("wind_monthly", windVelocityHeatmap, YearlyHeatmapTimeResolution.MonthlyAverage),
					("wind_annual_1", windVelocityHeatmap, YearlyHeatmapTimeResolution.ClimateHourlyAverage),
					("wind_annual_12", windVelocityHeatmap, YearlyHeatmapTimeResolution.BiMonthlyAverage),
					("wind_annual_24", windVelocityHeatmap, YearlyHeatmapTimeResolution.AnnualHourlyAverage),
					("utci_hourly_monthly", utciTemperatureHeatmap, YearlyHeatmapTimeResolution.HourlyAverage),
					("utci_monthly", utciTemperatureHeatmap, YearlyHeatmapTimeResolution.MonthlyAverage),
					("utci_annual_1", utciTemperatureHeatmap, YearlyHeatmapTimeResolution.ClimateHourlyAverage),
					("utci_annual_12", utciTemperatureHeatmap, YearlyHeatmapTimeResolution.BiMonthlyAverage),
					("utci_annual_24", utciTemperatureHeatmap, YearlyHeatmapTimeResolution.AnnualHourlyAverage)
				};

				// Each coverage step sets the heatmap's resolution and recomputes its statistics
				// before saving, so each image shows that resolution. The on-screen resolution and
				// style are put back once the export finishes.
				foreach (var coverage in coverageSteps)
				{
					coverage.heatmap.TimeResolution = coverage.resolution;
					coverage.heatmap.ApplyStats();
					Save(SiteInfoChartKind.YearlyHeatmaps, coverage.heatmap, coverage.name, 1400, 500);
				}

				// Written only after every image has been saved. If any save throws, no manifest
				// is produced.
				var manifestPath = Path.Combine(outputDirectory, "report_manifest.json");
				File.WriteAllText(manifestPath, BuildReportManifestJson(globalSettings, useImperialUnits, context, exportedPaths));
				System.Diagnostics.Debug.WriteLine($"Exported {exportedPaths.Count} Site Insights charts to {outputDirectory}");
				}
				catch (Exception ex)
				{
					// Failures are reported only to debug output, so a failed export leaves the
					// page running with no message to the user.
					System.Diagnostics.Debug.WriteLine($"Site Insights export failed: {ex.Message}");
				}
				finally
				{
					// Restores each heatmap's on-screen resolution and style, then recomputes its
					// statistics so the display matches the restored resolution rather than the
					// last export step.
					foreach (var state in heatmapStates)
					{
						state.heatmap.TimeResolution = state.resolution;
						state.heatmap.ReportStyle = state.style;
						state.heatmap.ApplyStats();
					}
				}
			}

		}
	}
}
