/*
 * Supplies the order and the labels for site info chart kinds. All is built once, when the class
 * is first used, from the enum's values. WindRoseCustom is moved in that list to sit directly
 * after WindRoseTimeOfDay. GetDisplayName maps each kind to a short label and falls back to the
 * member's own name.
 */
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Data
{
    public static class SiteInfoChartKinds
    {
        /// <summary>
        /// Computed once by the static initializer and shared by every caller.
        /// </summary>
        public static readonly SiteInfoChartKind[] All = GetDisplayOrder();

        private static SiteInfoChartKind[] GetDisplayOrder()
        {
            // Enum.GetValues lists the members in order of their numeric values.
            var kinds = System.Enum.GetValues<SiteInfoChartKind>().ToList();
            // The removal comes first, so the index of WindRoseTimeOfDay is looked up after the
            // shift. This also keeps WindRoseCustom in the list exactly once.
            kinds.Remove(SiteInfoChartKind.WindRoseCustom);
            // For example, A, WindRoseTimeOfDay, B, WindRoseCustom becomes A, WindRoseTimeOfDay,
            // WindRoseCustom, B.
            kinds.Insert(kinds.IndexOf(SiteInfoChartKind.WindRoseTimeOfDay) + 1, SiteInfoChartKind.WindRoseCustom);
            return kinds.ToArray();
        }

        public static string GetDisplayName(SiteInfoChartKind kind)
        {
            // Kinds without an entry here show their enum name, so a newly added member still gets
            // a label.
            return kind switch
            {
                SiteInfoChartKind.TemperaturePrecipitation => "Temperature + rain",
                SiteInfoChartKind.ClimateAnalogMap => "Climate analog map",
                SiteInfoChartKind.RelativeHumidityHeatmap => "Relative humidity",
                SiteInfoChartKind.SunHoursHeatmap => "Sun hours",
                SiteInfoChartKind.WindRoseYear => "Wind rose - year",
                SiteInfoChartKind.WindRoseSeasons => "Wind rose - seasons",
                SiteInfoChartKind.WindRoseTimeOfDay => "Wind rose - day",
                SiteInfoChartKind.WindRoseCustom => "Wind rose - custom",
                SiteInfoChartKind.WindVelocityHeatmap => "Wind velocity",
                SiteInfoChartKind.WindDirectionHeatmap => "Wind direction",
                SiteInfoChartKind.UtciTemperatureSunWind => "UTCI temp - sun + wind",
                SiteInfoChartKind.UtciStressSunWind => "UTCI stress - sun + wind",
                SiteInfoChartKind.UtciTemperatureShadeWind => "UTCI temp - shade + wind",
                SiteInfoChartKind.UtciStressShadeWind => "UTCI stress - shade + wind",
                SiteInfoChartKind.UtciTemperatureSunSheltered => "UTCI temp - sun + shelter",
                SiteInfoChartKind.UtciStressSunSheltered => "UTCI stress - sun + shelter",
                SiteInfoChartKind.UtciTemperatureShadeSheltered => "UTCI temp - shade + shelter",
                SiteInfoChartKind.UtciStressShadeSheltered => "UTCI stress - shade + shelter",
                SiteInfoChartKind.HeatingCoolingDegreeDays => "Degree days",
                SiteInfoChartKind.PrecipitationHeatmap => "Precipitation",
                SiteInfoChartKind.PrecipitationRadial => "Precipitation radial",
                _ => kind.ToString(),
            };
        }
    }
}
