/*
 * Computes the report's UTCI for one hour of weather, with sun and wind each optionally included,
 * and formats comfort-day results. CalculateReportUtci replaces non-finite inputs with 0 through
 * ToFinite, then takes mean radiant temperature either as the air temperature or as an open-sky
 * estimate. That estimate infers the sun altitude from the three radiation components.
 */
using syrarix.Data;
using syrarix.Core.Weather;
using System.Linq;

namespace syrarix.Exporters.Report.Chapters
{
    // Microclimate comfort and UTCI helpers for the report.
    internal static class MicroclimateMath
    {
        /// <summary>
        /// The no-stress band is 9 &lt; UTCI ≤ 26; NaN or infinite values return false.
        /// </summary>
        internal static bool IsNoStressUtci(double utci) => ReportWeatherFormat.IsFinite(utci) && utci > 9.0 && utci <= 26.0;

        /// <summary>
        /// For example, -1 gives "-1 fewer comfortable day" and 3 gives "+3 more comfortable days".
        /// </summary>
        internal static string FormatComfortDeltaHeading(int delta)
            => delta > 0
                ? $"+{delta} more comfortable {FormatNoun(delta, "day", "days")}"
                : delta < 0
                    ? $"-{System.Math.Abs(delta)} fewer comfortable {FormatNoun(System.Math.Abs(delta), "day", "days")}"
                : "0 change vs baseline";

        internal static string FormatNoun(int count, string singular, string plural) => System.Math.Abs(count) == 1 ? singular : plural;

        internal static double CalculateReportUtci(HourlyWeatherData weather, bool includeSun, bool includeWind)
        {
            double t = ToFinite(weather.DryBulbTemperature);
            // Negative wind is clamped to 0; with wind excluded, a fixed 0.5 is used instead.
            double wind = includeWind ? System.Math.Max(0, ToFinite(weather.WindSpeed)) : 0.5;
            // Without sun, radiant temperature equals air temperature, so no radiant load is
            // added.
            double tmrt = includeSun ? EstimateReportOpenSkyMeanRadiantTemperature(weather, t) : t;
            return UtciCalculator.Calculate(t, wind, tmrt, weather.RelativeHumidity);
        }

        internal static double EstimateReportOpenSkyMeanRadiantTemperature(HourlyWeatherData weather, double airTemp)
        {
            double ghi = System.Math.Max(0, ToFinite(weather.GlobalHorizontalRadiation));
            double dni = System.Math.Max(0, ToFinite(weather.DirectNormalRadiation));
            double dhi = System.Math.Max(0, ToFinite(weather.DiffuseHorizontalRadiation));
            double sunAltitude = EstimateReportSunAltitudeFromRadiation(ghi, dni, dhi);
            // No shading and full sky view model an unshaded open site, with ground irradiance
            // taken as GHI at albedo 0.2.
            return MeanRadiantTemperature.Calculate(
                airTempC: airTemp,
                dni: dni,
                dhi: dhi,
                ghi: ghi,
                sunAltitudeRad: sunAltitude,
                shadowFactor: 1.0,
                skyViewFactor: 1.0,
                groundIrradiance: ghi,
                surfaceAlbedo: 0.2,
                relativeHumidity: ToFinite(weather.RelativeHumidity));
        }

        internal static double EstimateReportSunAltitudeFromRadiation(double ghi, double dni, double dhi)
        {
            // Without direct beam, altitude is reported as 0.
            if (dni <= 0) return 0;
            double horizontal = System.Math.Max(0, ghi - dhi);
            // For example, GHI 600, DHI 100 and DNI 1000 give 500/1000 = 0.5, so asin is about
            // 0.524 rad (30°). The clamp keeps the ratio inside asin's domain.
            return horizontal <= 0 ? 0 : System.Math.Asin(System.Math.Clamp(horizontal / dni, 0, 1));
        }

        internal static double ToFinite(double value) => ReportWeatherFormat.IsFinite(value) ? value : 0;
    }
}
