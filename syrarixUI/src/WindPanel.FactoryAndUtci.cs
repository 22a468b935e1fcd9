/*
 * Wind.Build constructs a WindPanel from the settings, wind manager and clipboard service and
 * returns it as a plain Control. UtciWeatherEvaluator turns one hour of weather data into a UTCI
 * value. Calculate rejects non-finite required inputs, then picks the wind speed and mean radiant
 * temperature according to the sun and wind flags, and passes everything to UtciCalculator.
 * CalculateValue wraps Calculate for callers that need a float.
 */
using System;
using syrarix.Data.Interfaces;
using syrarix.Core.Weather;
using syrarix.Data;
using syrarix.UI.Core;

using Control = syrarix.UI.Core.Control;

namespace syrarix.UI;

public static class Wind
{
	public static Control Build (
		IGlobalSettings globalSettings,
		IWindManager manager,
		IClipboardService clipboardService
		)
	{
		WindPanel panel = new WindPanel(globalSettings, manager, clipboardService);

		return panel;
	}

}

internal static class UtciWeatherEvaluator
{
	/// <summary>
	/// Used in place of site wind when wind is excluded, in m/s per the doc comment.
	/// </summary>
	private const double ShelteredWindSpeed = 0.5;

	public static float CalculateValue (
		HourlyWeatherData weather,
		bool includeSun,
		bool includeWind,
		double groundAlbedo = 0.2)
	{
		var value = Calculate(weather, includeSun, includeWind, groundAlbedo);
		// A non-finite result becomes float.NaN rather than a float infinity.
		return double.IsFinite(value) ? (float)value : float.NaN;
	}

	/// <summary>
	/// Calculates UTCI for the requested surface condition.
	/// </summary>
	/// <param name="weather">Hourly environmental data.</param>
	/// <param name="includeSun">True for an open-sky receiver; false uses air temperature as MRT.</param>
	/// <param name="includeWind">True for site wind; false equals 0.5 m/s sheltered UTCI.</param>
	/// <param name="groundAlbedo">Ground/context albedo used for reflected-sky MRT contribution.</param>
	public static double Calculate (
		HourlyWeatherData weather,
		bool includeSun,
		bool includeWind,
		double groundAlbedo = 0.2)
	{
		// Only the inputs that the chosen flags actually use are checked, so missing radiation
		// does not matter when includeSun is false.
		if (!double.IsFinite(weather.DryBulbTemperature)
			|| !double.IsFinite(weather.RelativeHumidity)
			|| (includeWind && !double.IsFinite(weather.WindSpeed))
			|| (includeSun && (!double.IsFinite(weather.GlobalHorizontalRadiation)
				|| !double.IsFinite(weather.DirectNormalRadiation)
				|| !double.IsFinite(weather.DiffuseHorizontalRadiation))))
			return double.NaN;

		var airTemp = ToFinite(weather.DryBulbTemperature);
		// Negative wind speeds are raised to 0.
		var windSpeed = includeWind ? Math.Max(0, ToFinite(weather.WindSpeed)) : ShelteredWindSpeed;
		var mrt = includeSun ? EstimateOpenSkyMeanRadiantTemperature(weather, airTemp, groundAlbedo) : airTemp;

		return UtciCalculator.Calculate(
			airTemp,
			windSpeed,
			mrt,
			weather.RelativeHumidity);
	}

	private static double EstimateOpenSkyMeanRadiantTemperature(
		HourlyWeatherData weather,
		double airTemp,
		double groundAlbedo)
	{
		// Negative radiation readings count as 0 before the MRT estimate.
		var ghi = Math.Max(0, ToFinite(weather.GlobalHorizontalRadiation));
		var dni = Math.Max(0, ToFinite(weather.DirectNormalRadiation));
		var dhi = Math.Max(0, ToFinite(weather.DiffuseHorizontalRadiation));
		var rh = ToFinite(weather.RelativeHumidity);

		// GHI is passed twice here, once alongside DNI and DHI and again just before the ground
		// albedo.
		return MeanRadiantTemperature.Calculate(
			airTemp,
			dni,
			dhi,
			ghi,
			EstimateSunAltitudeFromRadiation(ghi, dni, dhi),
			1.0,
			1.0,
			ghi,
			groundAlbedo,
			0.0,
			rh);
	}

	private static double EstimateSunAltitudeFromRadiation (double ghi, double dni, double dhi)
	{
		// With no direct beam the altitude is reported as 0.
		if (dni <= 0)
			return 0;

		var beamHorizontal = Math.Max(0, ghi - dhi);
		if (beamHorizontal <= 0)
			return 0;

		// The beam on a horizontal surface equals DNI times the sine of the altitude, so for GHI
		// 600, DHI 100 and DNI 1000 this is asin(0.5), about 0.524 radians. The clamp keeps the
		// ratio inside asin's domain.
		return Math.Asin(Math.Clamp(beamHorizontal / dni, 0, 1));
	}

	private static double ToFinite (double value)
	{
		// NaN and both infinities map to 0.
		return double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
	}
}
