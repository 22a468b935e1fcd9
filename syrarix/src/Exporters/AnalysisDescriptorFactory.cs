/*
 * Turns analysis-manager state into AnalysisDescriptor values. TryForCurrent checks managers in a
 * fixed priority: sunlight, daylight, wind, earthworks, views, then stormwater. It stops at the
 * first with an active toggle. ForBakeTarget picks the manager from the target kind and passes the
 * target to the per-analysis helpers, which then choose the mode from the target instead of the
 * mode toggles. The bake path finally swaps in the caller's statistic rows.
 */
using syrarix.Data;
using syrarix.Data.Statistics;
using syrarix.Utils;

namespace syrarix.Exporters;

/// <summary>
/// Builds an <see cref="AnalysisDescriptor"/> for an analysis, either for the currently active
/// one (<see cref="TryForCurrent"/>) or for a given bake target (<see cref="ForBakeTarget"/>).
/// </summary>
internal static class AnalysisDescriptorFactory
{
    /// <summary>The first active analysis in analysis order, using its current display mode.</summary>
    public static bool TryForCurrent(out AnalysisDescriptor descriptor)
    {
        // Stays null on every false return.
        descriptor = null;
        AnalysisManagerCollection analysis = SyrarixData.AnalysisManagerCollection;
        if (analysis is null) return false;

        SunlightManager sun = analysis.SunlightManager;
        // A null manager or an inactive toggle fails the pattern and falls through to the next
        // manager.
        if (sun is { Toggle.Active: true }) return TryForSunlight(sun, out descriptor);

        DaylightManager day = analysis.DaylightManager;
        if (day is { Toggle.Active: true }) return TryForDaylight(day, out descriptor);

        WindManager wind = analysis.WindManager;
        // Wind counts as active when either its main toggle or its microclimate toggle is on.
        if (wind is { Toggle.Active: true } or { MicroclimateToggle.Active: true })
            return TryForWind(wind, out descriptor);

        EarthworksManager earthworks = analysis.EarthworksManager;
        if (earthworks is { Toggle.Active: true }) return TryForEarthworks(earthworks, out descriptor);

        ViewsManager views = analysis.ViewsManager;
        // An active Views analysis ends the search with no descriptor, so stormwater is not
        // checked even if it is active.
        if (views is { Toggle.Active: true }) return false;

        StormwaterManager storm = analysis.StormwaterManager;
        if (storm is { Toggle.Active: true }) return TryForStormwater(storm, out descriptor);

        return false;
    }

    /// <summary>Descriptor for one bake target, resolved independently of viewport state.</summary>
    internal static AnalysisDescriptor ForBakeTarget(AnalysisBakeTargetKind target, IReadOnlyList<AnalysisStatistic> stats)
    {
        AnalysisManagerCollection analysis = SyrarixData.AnalysisManagerCollection;
        if (analysis is null) return null;

        AnalysisDescriptor descriptor = null;
        // Target kinds not listed here leave the descriptor null, so the method returns null.
        switch (target)
        {
            case AnalysisBakeTargetKind.SunHours or AnalysisBakeTargetKind.Energy
                or AnalysisBakeTargetKind.ShadowsSingle or AnalysisBakeTargetKind.ShadowsMultiple:
                if (analysis.SunlightManager is { } sun) TryForSunlight(sun, out descriptor, target);
                break;
            case AnalysisBakeTargetKind.WindDirection or AnalysisBakeTargetKind.WindSpeedup
                or AnalysisBakeTargetKind.WindComfort or AnalysisBakeTargetKind.Microclimate:
                if (analysis.WindManager is { } wind) TryForWind(wind, out descriptor, target);
                break;
            case AnalysisBakeTargetKind.Daylight:
                if (analysis.DaylightManager is { } day) TryForDaylight(day, out descriptor);
                break;
            case AnalysisBakeTargetKind.Earthworks:
                if (analysis.EarthworksManager is { } earthworks) TryForEarthworks(earthworks, out descriptor);
                break;
            case AnalysisBakeTargetKind.StormwaterDepth or AnalysisBakeTargetKind.StormwaterVelocity:
                if (analysis.StormwaterManager is { } storm) TryForStormwater(storm, out descriptor, target);
                break;
        }
        if (descriptor is null) return null;

        // Rebuilds the descriptor with the caller's statistics in place of the manager's latest
        // ones.
        return new AnalysisDescriptor(descriptor.Gradient, descriptor.LegendTitle,
            descriptor.ValueHeader, stats, descriptor.Variant, descriptor.HardcodedSubLabels);
    }

    private static bool TryForSunlight(SunlightManager sun, out AnalysisDescriptor descriptor,
        AnalysisBakeTargetKind? target = null)
    {
        // Checks shadows first, then energy, and otherwise falls to sun hours; a SunHours target
        // reaches that last case. Shadow descriptors have empty titles. Their variant is None,
        // which CreateItems treats as no legend, unless multiple colours are on.
        if (target.HasValue
            ? (target.Value is AnalysisBakeTargetKind.ShadowsSingle or AnalysisBakeTargetKind.ShadowsMultiple)
            : sun.ShadowMode.Active)
        {
            descriptor = new(sun.Gradient, "", "", sun.LatestStatistics?.Items,
                (target.HasValue ? target.Value == AnalysisBakeTargetKind.ShadowsMultiple : sun.MultipleColorsMode.Active)
                    ? LegendVariant.ShadowTwoTone : LegendVariant.None);
            return true;
        }
        if (target.HasValue ? target.Value == AnalysisBakeTargetKind.Energy : sun.EnergyMode.Active)
        {
            descriptor = new(sun.EnergyGradient, "Solar radiation, kWh/m²",
                "kWh/m²", sun.LatestStatistics?.Items,
                LegendVariant.HardcodedSubLabels,
                [ "Limited solar\nradiation", "Low solar\nradiation",
                    "High solar\nradiation", "Very high\nsolar radiation" ]);
            return true;
        }
        descriptor = new(sun.Gradient, "Sunlight hours", "hours",
            sun.LatestStatistics?.Items, LegendVariant.HardcodedSubLabels,
            [ "Limited sun\nexposure", "Low sun\nexposure",
                "High sun\nexposure", "Very high\nsun exposure" ]);
        return true;
    }

    private static bool TryForDaylight(DaylightManager daylight, out AnalysisDescriptor descriptor)
    {
        // Always succeeds; the title comes from the manager's current result name.
        descriptor = new(daylight.GetActiveDisplayGradient(), $"{daylight.ResultName}, %", "%",
            daylight.LatestStatistics?.Items, LegendVariant.NumericTicksFromStops);
        return true;
    }

    private static bool TryForWind(WindManager wind, out AnalysisDescriptor descriptor,
        AnalysisBakeTargetKind? target = null)
    {
        descriptor = null;
        // Streamlines have no raster to bake; they cannot be the wind target.
        if (target is null && wind.StreamlinesMode.Active) return false;
        // Checks UTCI, then comfort, then speedup, and otherwise uses direction. A WindDirection
        // target reaches that last case.
        if (target.HasValue ? target.Value == AnalysisBakeTargetKind.Microclimate : wind.UtciMode.Active)
        {
            descriptor = new(wind.UtciGradient, "UTCI, °C", "°C",
                wind.LatestStatistics?.Items, LegendVariant.NumericTicksFromStops);
            return true;
        }
        if (target.HasValue ? target.Value == AnalysisBakeTargetKind.WindComfort : wind.WindComfortMode.Active)
        {
            // A standard of 1 means LDDC and 2 means NEN 8100, titled Safety or Comfort by
            // NenSafetyMode; any other value means Lawson. Comfort captions come from the
            // statistic rows.
            int standard = (int)wind.ComfortStandardToggle.CurrentValue;
            descriptor = new(wind.ComfortGradient,
                standard == 1 ? "LDDC Comfort"
                : standard == 2 ? (wind.NenSafetyMode.Active ? "NEN 8100 Safety" : "NEN 8100 Comfort")
                : "Lawson Comfort", "", wind.LatestStatistics?.Items,
                LegendVariant.StatsCategorySubLabels);
            return true;
        }
        if (target.HasValue ? target.Value == AnalysisBakeTargetKind.WindSpeedup : wind.SpeedupMode.Active)
        {
            descriptor = new(wind.SpeedupGradient, "Relative Ratio", "x",
                wind.LatestStatistics?.Items, LegendVariant.NumericTicksFromStops);
            return true;
        }
        descriptor = new(wind.Gradient, "Wind Direction, m/s", "m/s",
            wind.LatestStatistics?.Items, LegendVariant.NumericTicksFromStops);
        return true;
    }

    private static bool TryForEarthworks(EarthworksManager earth, out AnalysisDescriptor descriptor)
    {
        // The trimmed unit abbreviation serves as both the title suffix and the value header.
        string unit = Units.GetUnitAbbreviation(SyrarixData.GlobalSettings.UnitSystem.Unit).Trim();
        descriptor = new(earth.Gradient, $"Cut / Fill, {unit}", unit,
            earth.LatestStatistics?.Items, LegendVariant.NumericTicksFromStops);
        return true;
    }

    private static bool TryForStormwater(StormwaterManager storm, out AnalysisDescriptor descriptor,
        AnalysisBakeTargetKind? target = null)
    {
        descriptor = null;
        // In the viewport, either flowlines or velocity mode selects the velocity gradient. A
        // StormwaterDepth target, or neither mode being active, gives water depth.
        if (target.HasValue
            ? target.Value == AnalysisBakeTargetKind.StormwaterVelocity : storm.FlowlinesMode.Active || storm.VelocityMode.Active)
        {
            descriptor = new(storm.VelocityGradient, "Flow Velocity, m/s", "m/s",
                storm.LatestStatistics?.Items, LegendVariant.NumericTicksFromStops);
            return true;
        }
        descriptor = new(storm.Gradient, "Water Depth, mm",
            "mm", storm.LatestStatistics?.Items, LegendVariant.NumericTicksFromStops);
        return true;
    }
}
