/*
 * Builds the preset GradientBinding objects used to color analysis results. Most presets hand a
 * stop list to CreateConfiguredBinding, which copies the stops and sets labels on, the unit, the
 * min and max values, the decimal places and a 0–1 filter range. Some presets then adjust the
 * result by reclassifying it or by fixing stepped mode and bounds. Two methods instead change an
 * existing binding in place: one rebuilds a three-stop pass/fail scheme, and one converts evenly
 * spaced six- or seven-stop wind-comfort gradients to fixed positions. Each create call returns a
 * new binding with new stop instances, so edits to it leave the source stop lists unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace syrarix.Data;

public static class GradientDefaults {
  /// <summary>
  /// Number of stops passed to ReclassifyGradient for the sunlight energy preset.
  /// </summary>
  const int SunlightEnergyStopCount = 11;

  /// <summary>
  /// Base sunlight analysis gradient.
  /// </summary>
  public static GradientBinding CreateSunlight()
    => CreateConfiguredBinding(Gradients.Tangerine, stepped: true, min: 0, max: 11, decimalPlaces: 0, unit: Unit.Hour);

  /// <summary>
  /// Direct sunlight radiation gradient, reclassified into a fixed number of stops.
  /// </summary>
  public static GradientBinding CreateSunlightEnergy() {
    // The range is set to 0–10 first, and then the stops are reclassified to the fixed count.
    GradientBinding gradient = CreateConfiguredBinding(
      Gradients.SolarIrradiationHigh,
      stepped: true,
      min: 0,
      max: 10,
      decimalPlaces: 0,
      unit: Unit.KilowattHourPerMeterSq);
    gradient.ReclassifyGradient(SunlightEnergyStopCount);
    return gradient;
  }

  /// <summary>
  /// Dual-color diverging gradient for sunlight analysis.
  /// </summary>
  public static GradientBinding CreateSunlightDualColor()
    => CreateConfiguredBinding(
      [
        new GradientStop(0.0f, System.Drawing.Color.FromArgb(121, 106, 177), "Morning"),
        new GradientStop(1.0f, System.Drawing.Color.FromArgb(230, 137, 131), "Afternoon")
      ],
      stepped: true,
      min: 0,
      max: 1,
      decimalPlaces: 0,
      unit: Unit.None);

  /// <summary>
  /// Vertical sky component gradient.
  /// </summary>
  public static GradientBinding CreateDaylightVsc()
    => CreateConfiguredBinding(Gradients.DaylightVsc, stepped: true, min: 0, max: 100, decimalPlaces: 0, unit: Unit.Percent);

  /// <summary>
  /// Daylight factor gradient.
  /// </summary>
  public static GradientBinding CreateDaylightFactor()
    => CreateConfiguredBinding(Gradients.DaylightFactor, stepped: true, min: 0, max: 10, decimalPlaces: 1, unit: Unit.Percent);

  /// <summary>
  /// Spatial daylight autonomy gradient.
  /// </summary>
  public static GradientBinding CreateSpatialDaylightAutonomy()
    => CreateConfiguredBinding(Gradients.SpatialDaylightAutonomy, stepped: true, min: 0, max: 100, decimalPlaces: 0, unit: Unit.Percent);

  /// <summary>
  /// targetTime is the percentage at which "Pass" begins, and it defaults to 50.
  /// </summary>
  public static GradientBinding CreateSpatialDaylightAutonomyPassFail(double targetTime = 50d) {
    GradientBinding gradient = CreateConfiguredBinding(
      Gradients.SpatialDaylightAutonomyPassFail,
      stepped: true,
      min: 0,
      max: 100,
      decimalPlaces: 0,
      unit: Unit.Percent);
    ConfigureSpatialDaylightAutonomyPassFail(gradient, targetTime);
    return gradient;
  }

  /// <summary>
  /// A null binding is ignored. Existing colors are kept where possible, so applying this again
  /// with a new target keeps the user's fail and pass colors.
  /// </summary>
  public static void ConfigureSpatialDaylightAutonomyPassFail(GradientBinding? gradient, double targetTime) {
    if (gradient is null) {
      return;
    }

    // The fail color comes from the first existing stop, or from a fallback when there are no
    // stops.
    System.Drawing.Color fail = gradient.Stops.Count > 0
      ? gradient.Stops[0].Color
      : System.Drawing.Color.FromArgb(166, 70, 92);
    GradientStop? existingPass = gradient.Stops.FirstOrDefault(stop =>
      string.Equals(stop.Label, "Pass", StringComparison.OrdinalIgnoreCase));
    // The pass color comes from a stop labelled "Pass" (matched case-insensitively), else from the
    // last stop when there are two or more, else from a fallback.
    System.Drawing.Color pass = existingPass?.Color
      ?? (gradient.Stops.Count > 1
        ? gradient.Stops[^1].Color
        : System.Drawing.Color.FromArgb(63, 189, 119));
    // For example, 50 gives 0.5, 150 is clamped to 1, and -10 is clamped to 0.
    float passPosition = (float)Math.Clamp(targetTime / 100d, 0d, 1d);

    // These settings overwrite whatever range, unit and filter the binding had before.
    gradient.Stepped = true;
    gradient.ShowLabels = true;
    gradient.Unit = Unit.Percent;
    gradient.MinValue.CurrentValue = 0;
    gradient.MaxValue.CurrentValue = 100;
    gradient.Decimal.CurrentValue = 0;
    gradient.FilterStart.CurrentValue = 0;
    gradient.FilterEnd.CurrentValue = 1;
    // Three stops are built: "Fail" at 0, "Pass" at the threshold, and an unlabeled closing stop
    // at 1 that repeats the pass color.
    gradient.Stops.Clear();
    gradient.Stops.Add(new GradientStop(0, fail, "Fail"));
    gradient.Stops.Add(new GradientStop(passPosition, pass, "Pass"));
    gradient.Stops.Add(new GradientStop(1, pass, null));
  }

  /// <summary>
  /// Wind velocity gradient preset.
  /// </summary>
  public static GradientBinding CreateWindVelocity()
    => CreateConfiguredBinding(Gradients.WindVelocity, stepped: false, min: 0, max: 15, decimalPlaces: 1, unit: Unit.MeterPerSecond);

  /// <summary>
  /// Wind speedup gradient preset.
  /// </summary>
  public static GradientBinding CreateWindSpeedup()
    => CreateConfiguredBinding(Gradients.WindSpeedup, stepped: false, min: 0, max: 2, decimalPlaces: 1, unit: Unit.Ratio);

  /// <summary>
  /// Fixed-threshold comfortable or uncomfortable gradient for Lawson (2001).
  /// </summary>
  public static GradientBinding CreateWindComfortLawson()
    => CreateConfiguredBinding(Gradients.Lawson2001, stepped: true, min: 0, max: 1, decimalPlaces: 0, unit: Unit.None);

  /// <summary>
  /// Fixed-threshold comfortable or uncomfortable gradient for Lawson LDDC.
  /// </summary>
  public static GradientBinding CreateWindComfortLddc()
    => CreateConfiguredBinding(Gradients.LawsonLDDC, stepped: true, min: 0, max: 1, decimalPlaces: 0, unit: Unit.None);

  /// <summary>
  /// Fixed-threshold comfortable or uncomfortable gradient for NEN 8100.
  /// </summary>
  public static GradientBinding CreateWindComfortNen()
    => CreateConfiguredBinding(Gradients.NEN8100, stepped: true, min: 0, max: 1, decimalPlaces: 0, unit: Unit.None);

  /// <summary>
  /// Fixed-threshold safe or unsafe gradient for NEN 8100.
  /// </summary>
  public static GradientBinding CreateWindSafetyNen()
    => CreateConfiguredBinding(Gradients.NEN8100Safety, stepped: true, min: 0, max: 1, decimalPlaces: 0, unit: Unit.None);

  /// <summary>
  /// Converts legacy computed NEN thresholds into fixed presentation thresholds.
  /// </summary>
  public static void UpgradeLegacyWindComfort(GradientBinding gradient) {
    // Only stepped gradients with exactly 6 or 7 stops are considered, and all others return
    // unchanged.
    if (!gradient.Stepped || gradient.Stops.Count is not (6 or 7))
      return;

    // Sorting by position means the order in which the stops are stored does not matter.
    List<GradientStop> sorted = gradient.Stops.OrderBy(stop => stop.Position).ToList();

    // Only evenly spaced gradients are converted; any other spacing is left untouched.
    for (int i = 0; i < sorted.Count; i++) {
      // For 6 stops the expected positions are 0, 0.2, …, 1, and for 7 stops they are multiples of
      // 1/6. A deviation larger than 1e-5 aborts the conversion.
      float expected = i / (float)(sorted.Count - 1);
      if (Math.Abs(sorted[i].Position - expected) > 1e-5f)
        return;
    }

    // Six evenly spaced stops always qualify. Seven qualify only when the first five labels are
    // exactly the legacy percentage list.
    bool isLegacySevenStopInternalGradient = sorted.Count == 6;
    bool legacyNenLabels = sorted.Select(stop => stop.Label).Take(5)
      .SequenceEqual(["2.5%", "5%", "10%", "20%", ">20%"]);
    if (!isLegacySevenStopInternalGradient && !legacyNenLabels)
      return;

    // Each stop moves to i/6. Six stops therefore end at 5/6 and receive a closing stop at 1
    // below, while seven stops keep their spacing.
    List<GradientStop> converted = sorted.Select((stop, i) => {
      float position = i / 6f;
      System.Drawing.Color color = stop.Color;
      // With legacy labels, the fifth stop becomes "≥20%". The sixth stop keeps its label, or
      // becomes "Unsafe" when it has none. All other labels are kept.
      string? label = i == 4 && legacyNenLabels
        ? "≥20%"
        : i == 5
          ? stop.Label ?? "Unsafe"
          : stop.Label;
      return new GradientStop(position, color, label);
    }).ToList();

    // The added stop repeats the last color without a label, which brings six stops up to seven.
    if (isLegacySevenStopInternalGradient)
      converted.Add(new GradientStop(1, sorted[^1].Color, null));

    // The binding's name is kept, and the converted stops are applied through CopyAppearanceFrom
    // instead of replacing the binding object.
    gradient.CopyAppearanceFrom(new GradientBinding(converted, gradient.Name, stepped: true));
  }

  /// <summary>
  /// Universal thermal comfort (UTCI) gradient preset.
  /// </summary>
  public static GradientBinding CreateMicroclimateUtci()
    => CreateConfiguredBinding(Gradients.UTCI, stepped: true, min: -40, max: 55, decimalPlaces: 0, unit: Unit.Degree);

  /// <summary>
  /// Stormwater depth gradient.
  /// </summary>
  public static GradientBinding CreateStormwaterDepth()
    => CreateConfiguredBinding(Gradients.StormwaterDepth, stepped: false, min: 0, max: 500, decimalPlaces: 0, unit: Unit.Millimeter);

  /// <summary>
  /// Stormwater velocity gradient.
  /// </summary>
  public static GradientBinding CreateStormwaterVelocity()
    => CreateConfiguredBinding(Gradients.WindVelocity, stepped: false, min: 0, max: 2, decimalPlaces: 1, unit: Unit.MeterPerSecond);

  /// <summary>
  /// Earthworks cut/fill diverging gradient. The neutral point is always 0 and the range is mirrored.
  /// </summary>
  public static GradientBinding CreateEarthworksCutFill(double maxDepth = 2d)
    => CreateConfiguredBinding(Gradients.CutFill, stepped: false, min: -maxDepth, max: maxDepth, decimalPlaces: 1, unit: Unit.Meter);

  /// <summary>
  /// View quality percentage gradient.
  /// </summary>
  public static GradientBinding CreateViews()
    => CreateConfiguredBinding(
      [
        new GradientStop(0.0f, System.Drawing.Color.FromArgb(222, 244, 247), "0"),
        new GradientStop(0.1f, System.Drawing.Color.FromArgb(176, 222, 229), "10"),
        new GradientStop(0.25f, System.Drawing.Color.FromArgb(110, 193, 205), "25"),
        new GradientStop(0.45f, System.Drawing.Color.FromArgb(52, 155, 175), "45"),
        new GradientStop(0.7f, System.Drawing.Color.FromArgb(26, 108, 130), "70"),
        new GradientStop(1.0f, System.Drawing.Color.FromArgb(14, 66, 84), "100")
      ],
      stepped: false,
      min: 0,
      max: 100,
      decimalPlaces: 0,
      unit: Unit.Percent);

  /// <summary>
  /// View quality gradient using binary line-of-sight colors.
  /// </summary>
  public static GradientBinding CreateViewsLineOfSight()
    => CreateConfiguredBinding(
      [
        new GradientStop(0.0f, System.Drawing.Color.FromArgb(197, 83, 49), "None"),
        new GradientStop(0.5f, System.Drawing.Color.FromArgb(35, 166, 143), "Visible"),
        new GradientStop(1.0f, System.Drawing.Color.FromArgb(35, 166, 143), null)
      ],
      stepped: true,
      min: 0,
      max: 100,
      decimalPlaces: 0,
      unit: Unit.Percent);

  /// <summary>
  /// Reuses the wind velocity stops, unstepped, over 0–1 meters.
  /// </summary>
  public static GradientBinding CreatePointCloudElevation()
    => CreateConfiguredBinding(Gradients.WindVelocity, stepped: false, min: 0, max: 1, decimalPlaces: 1, unit: Unit.Meter);

  /// <summary>
  /// Uses a normalized 0–1 range with no unit, and sets FixedStepped to false after construction.
  /// </summary>
  public static GradientBinding CreateTerrainElevation() {
    GradientBinding gradient = CreateConfiguredBinding(
      GradientPresets.TerrainElevationStops,
      stepped: false,
      min: 0,
      max: 1,
      decimalPlaces: 1,
      unit: Unit.None);
    gradient.FixedStepped = false;
    return gradient;
  }

  public static GradientBinding CreateTerrainSlope() {
    GradientBinding gradient = CreateConfiguredBinding(
      GradientPresets.TerrainSlopeStops,
      stepped: true,
      min: 0,
      max: 90,
      decimalPlaces: 0,
      unit: Unit.Degree);
    // The chained assignments limit both the min and the max value to the 0–90 degree range.
    gradient.MinValue.MinValue = gradient.MaxValue.MinValue = 0;
    gradient.MinValue.MaxValue = gradient.MaxValue.MaxValue = 90;
    gradient.FixedStepped = true;
    return gradient;
  }

  /// <summary>
  /// The name is empty. The nested initializers set CurrentValue on the MinValue, MaxValue, Decimal
  /// and filter objects that the constructor provides, rather than creating new objects.
  /// </summary>
  static GradientBinding CreateConfiguredBinding(
    IEnumerable<GradientStop> stops,
    bool stepped,
    double min,
    double max,
    int decimalPlaces,
    Unit unit)
    => new(CloneStops(stops), "", stepped) {
      ShowLabels = true,
      Unit = unit,
      MinValue = { CurrentValue = min },
      MaxValue = { CurrentValue = max },
      Decimal = { CurrentValue = decimalPlaces },
      FilterStart = { CurrentValue = 0 },
      FilterEnd = { CurrentValue = 1 }
    };

  /// <summary>
  /// Lazily yields copies that carry only position, color and label. The copies are made when the
  /// constructor enumerates the sequence.
  /// </summary>
  static IEnumerable<GradientStop> CloneStops(IEnumerable<GradientStop> stops) {
    foreach (GradientStop stop in stops)
      yield return new GradientStop(stop.Position, stop.Color, stop.Label);
  }
}
