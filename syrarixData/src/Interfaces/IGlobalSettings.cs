/*
 * Declares one contract for project-wide state: site location, project north, units, display and
 * map toggles, climate source and projection scenario, mostly held as binding objects. It also
 * carries the loaded weather arrays: daily and hourly for the site, a baseline, and projections
 * for 2050 and 2075. Two events, WeatherDataChanged and ClimateAnalogsChanged, let listeners
 * re-read those arrays and analogs. The Ensure calls at the end load data on demand, so readers
 * call them before reading the matching arrays.
 */
using System;

namespace syrarix.Data.Interfaces
{
    public interface IGlobalSettings
    {
        /// <summary>
        /// Hemisphere, latitude and longitude are plain values, not bindings, so reading them gives
        /// no change notification.
        /// </summary>
        bool IsSouthernHemisphere { get; }
        double Latitude { get; }
        double Longitude { get; }

        NumericalBinding ProjectNorth { get; }
        StringBinding LocationPlaceName { get; }
        UnitBinding UnitSystem { get; }
        BooleanBinding DisplayPointCloud { get; }
        BooleanBinding InspectGeometry { get; }
        BooleanBinding DisplayValueLabel { get; }

        BooleanBinding ExpertMode { get; }

        StringBinding ActiveTabName { get; }

        BooleanBinding SiteSelectionModeActive { get; }

        BooleanBinding DisplayViewportMap { get; }
        BooleanBinding MapPanEnabled { get; }
        NumericalBinding MapOpacity { get; }

        BooleanBinding WeatherRadialLinearMode { get; }
        BooleanBinding UtciSunBlocked { get; }
        BooleanBinding UtciWindBlocked { get; }
        BooleanBinding DisplayStatistics { get; }
        BooleanBinding DisplaySyrarixView { get; }
        BooleanBinding TutorialModeActive { get; }
        /// <summary>
        /// TutorialShown is the only plain bool with a setter here; the other flags are bindings.
        /// </summary>
        bool TutorialShown { get; set; }

        /// <summary>
        /// ProjectSetupComplete and SiteAnalysisSummary have setters, so callers can replace the
        /// binding object itself and not only its value.
        /// </summary>
        BooleanBinding ProjectSetupComplete { get; set; }
        BooleanBinding ClimateDataRequested { get; }
        NumericalBinding ClimateDataSource { get; }
        string LocalClimateFileName { get; }
        string LocalClimateFilePath { get; }
        StringBinding SiteAnalysisSummary { get; set; }

        NumericalBinding ProjectionYear { get; }
        NumericalBinding ProjectionScenario { get; }
        BooleanBinding ProjectionScenarioLoading { get; }
        StringBinding ProjectionScenarioStatus { get; }

        bool HasScenarioData { get; }
        DailyWeather[] WeatherData { get; }
        HourlyWeatherData[] HourlyWeatherData { get; }
        string WeatherDataPath { get; }

        event Action WeatherDataChanged;

        DailyWeather[] ProjectionBaselineData { get; }
        HourlyWeatherData[] ProjectionBaselineHourlyData { get; }
        string ProjectionScenarioDataId { get; }

        DailyWeather[] Projection2050Data { get; }
        HourlyWeatherData[] Projection2050HourlyData { get; }
        DailyWeather[] Projection2075Data { get; }
        HourlyWeatherData[] Projection2075HourlyData { get; }

        DesignRainfallTable DesignRainfallBaseline { get; }
        double[] ProjectionDeltas2050Temp { get; }
        double[] ProjectionDeltas2075Temp { get; }

        /// <summary>
        /// The two analog results are settable, and ClimateAnalogsChanged is declared for anyone
        /// who follows them.
        /// </summary>
        ClimateAnalogResult ClimateAnalog2050 { get; set; }
        ClimateAnalogResult ClimateAnalog2075 { get; set; }

        event Action ClimateAnalogsChanged;

        /// <summary>
        /// All three display-mode calls take a redraw flag; the site setup call defaults it to
        /// false, while enable and disable default it to true.
        /// </summary>
        void EnsureSiteSetupViewportDisplayMode(bool redraw = false);
        void EnableSyrarixViewportDisplayMode(bool redraw = true);
        void DisableSyrarixViewportDisplayMode(bool redraw = true);

        /// <summary>
        /// EditColor has two overloads, one for a whole ColorBinding and one for a single
        /// GradientStop.
        /// </summary>
        void EditColor(ColorBinding binding);
        void EditColor(GradientStop stop);

        /// <summary>
        /// Loads what the insights details read when it is not there yet: the daily and hourly
        /// weather of the site, the 2050 and 2075 projections of the selected scenario, and the
        /// climate analogs. Each returns at once when its data is already loaded; the hourly one
        /// reports whether hourly data is there afterwards.
        /// </summary>
        void EnsureWeatherDataLoaded();
        bool EnsureHourlyWeatherDataLoaded();
        void EnsureProjection2050DataLoaded();
        void EnsureClimateAnalogsLoaded();
    }
}
