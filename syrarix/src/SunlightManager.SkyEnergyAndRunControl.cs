/*
 * Builds the sun and sky directions, with their weights, that drive sunlight, energy and planting
 * analysis, and steers seasonal runs through pause, resume, cancel and timeline restore. In energy
 * mode, GenerateProjectSunEnergySeries samples the sun over the chosen hours. It keeps one
 * weighted entry per sunlit step and spreads each step's diffuse energy over Tregenza sky patches
 * through the Perez helpers. GenerateSunVectors picks planting, energy or plain directions, then
 * refreshes energy totals, the gradient range and the colour tables in that order, since colour
 * bin counts depend on the direction count. While a task holds _currentTask, vector and colour
 * rebuilds only set pending flags. The seasonal methods share stop, pause and resume flags, the
 * cancellation source and the per-day snapshot lists that the timeline indexes.
 */
namespace syrarix;
using Vector3f = syrarix.Core.Geometry.Vector3f;

using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.UI;
using syrarix.Core;
using syrarix.Core.Geometry;
using Data;
using Data.Interfaces;
using UI;
using Utils;

internal partial class SunlightManager : AnalysisManager, ISunlightManager
{
    /// <summary>
    /// Returns the Perez sky brightness: diffuse irradiance times air mass, divided by a solar
    /// constant corrected for the day of year. For example, on day 365 the constant is 1367 × 1.033
    /// ≈ 1412.1, so 100 diffuse with an air mass of 2 gives about 0.142. Results are clamped to
    /// 0.01–0.6.
    /// </summary>
    private static double PerezSkyBrightness(
        double diffuseHorizontalIrradiance,
        double sunZenithRadians,
        int dayOfYear)
    {
        // With no diffuse light the brightness is zero and no division is done.
        if (diffuseHorizontalIrradiance <= 0.0)
            return 0.0;

        double solarConstant = 1367.0 * (1.0 + 0.033 * Math.Cos(2.0 * Math.PI * dayOfYear / 365.0));
        double extraterrestrialHorizontal = Math.Max(solarConstant, 1e-6);
        double airMass = PerezAirMass(sunZenithRadians);
        double brightness = (diffuseHorizontalIrradiance * airMass) / extraterrestrialHorizontal;
        return Math.Clamp(brightness, 0.01, 0.6);
    }

    /// <summary>
    /// Maps the sky clearness epsilon into one of eight categories, 0 through 7, by ascending
    /// thresholds. The first threshold the value falls below decides the category; 1.3 gives 2, and
    /// anything from 6.2 upward gives 7.
    /// </summary>
    private static int PerezClearnessCategory(double epsilon)
    {
        if (epsilon < 1.065) return 0;
        if (epsilon < 1.23) return 1;
        if (epsilon < 1.5) return 2;
        if (epsilon < 1.95) return 3;
        if (epsilon < 2.8) return 4;
        if (epsilon < 4.5) return 5;
        if (epsilon < 6.2) return 6;
        return 7;
    }

    /// <summary>
    /// Builds the five Perez luminance terms for one sky state. PerezLuminanceCoefficients holds 20
    /// values per clearness category: four per term, as c0 + c1·z + brightness·(c2 + c3·z), where z
    /// is the sun zenith in radians. Category 7 reads up to index 159, so the table needs at least
    /// 160 entries.
    /// </summary>
    private static double[] ComputePerezLuminanceTerms(double sunZenithRadians, double epsilon, double brightness)
    {
        int offset = PerezClearnessCategory(epsilon) * 20;
        double[] terms = new double[5];
        for (int i = 0; i < terms.Length; i++)
        {
            // For category 3 and term 2, offset is 60 and baseIndex is 68, so coefficients 68–71
            // are used.
            int baseIndex = offset + i * 4;
            terms[i] = PerezLuminanceCoefficients[baseIndex]
                     + PerezLuminanceCoefficients[baseIndex + 1] * sunZenithRadians
                     + brightness * (PerezLuminanceCoefficients[baseIndex + 2]
                     + PerezLuminanceCoefficients[baseIndex + 3] * sunZenithRadians);
        }
        return terms;
    }

    /// <summary>
    /// Evaluates the Perez relative luminance of one sky patch for a given sun direction and term
    /// set. The result is (1 + t0·e^(t1/cosθ)) · (1 + t2·e^(t3·γ) + t4·cos²γ), floored at zero.
    /// Here θ stands for the patch's Z component and γ for the angle between the patch and the sun.
    /// </summary>
    private static double PerezRelativeLuminance(Vector3f patchDirection, Vector3f sunDirection, double[] terms)
    {
        // The Z component is used as the cosine of the patch zenith. It is clamped to at least
        // 0.0001 so that t1 / patchZenith stays finite for patches on or below the horizon.
        double patchZenith = Math.Clamp(patchDirection.Z, 0.0001f, 1f);
        // The dot product is clamped to [-1, 1] so that Math.Acos never gets a value pushed out of
        // range by float rounding.
        double cosPatchToSun = Math.Clamp(
            patchDirection.X * sunDirection.X + patchDirection.Y * sunDirection.Y + patchDirection.Z * sunDirection.Z,
            -1.0,
            1.0);
        double patchSunZenith = Math.Acos(cosPatchToSun);
        double denominator = 1.0 + terms[0] * Math.Exp(terms[1] / patchZenith);
        double sunModifier = 1.0 + terms[2] * Math.Exp(terms[3] * patchSunZenith)
                           + terms[4] * cosPatchToSun * cosPatchToSun;
        return Math.Max(0.0, denominator * sunModifier);
    }

    /// <summary>
    /// Adds one time step's diffuse horizontal energy to patchWeights, shared by Tregenza patches
    /// in proportion to Perez luminance times solid angle. Values are added, not assigned, so
    /// repeated calls sum over a whole day. patchWeights must be at least as long as patches.
    /// </summary>
    private static void AccumulateTregenzaDiffuseEnergy(
        TregenzaSkyPatch[] patches,
        double[] patchWeights,
        Vector3f sunDirection,
        double diffuseHorizontalEnergy,
        double directNormalIrradiance,
        double diffuseHorizontalIrradiance,
        int dayOfYear)
    {
        if (diffuseHorizontalEnergy <= 0.0 || diffuseHorizontalIrradiance <= 0.0)
            return;

        // Clamping Z to 0–1 keeps the sun zenith between 0 and π/2 before the Perez terms use it.
        double sunZenith = Math.Acos(Math.Clamp(sunDirection.Z, 0.0f, 1.0f));
        double epsilon = PerezSkyClearness(directNormalIrradiance, diffuseHorizontalIrradiance, sunZenith);
        double brightness = PerezSkyBrightness(diffuseHorizontalIrradiance, sunZenith, dayOfYear);
        double[] perezTerms = ComputePerezLuminanceTerms(sunZenith, epsilon, brightness);
        double[] relativeLuminance = new double[patches.Length];
        double denominator = 0.0;

        for (int i = 0; i < patches.Length; i++)
        {
            relativeLuminance[i] = PerezRelativeLuminance(patches[i].Direction, sunDirection, perezTerms);
            // The normaliser weighs each patch's luminance by its solid angle and by the cosine of
            // its elevation on the horizontal. This is why the final weights, each times its
            // patch's Z, add back up to diffuseHorizontalEnergy.
            denominator += relativeLuminance[i]
                         * patches[i].SolidAngle
                         * Math.Max(0.0, patches[i].Direction.Z);
        }

        // If no patch above the horizon has any luminance, the step adds nothing instead of
        // dividing by a near-zero value.
        if (denominator <= 1e-9)
            return;

        for (int i = 0; i < patches.Length; i++)
        {
            // Patches below the horizon still get a share here, even though they added nothing to
            // the normaliser.
            patchWeights[i] += diffuseHorizontalEnergy * relativeLuminance[i] * patches[i].SolidAngle / denominator;
        }
    }

    /// <summary>
    /// Rounds a component to millionths for use as a dictionary key; 0.7071068 becomes 707107.
    /// </summary>
    private static int QuantizeDirectionComponent(float value)
    {
        return (int)MathF.Round(value * 1000000f);
    }

    /// <summary>
    /// Merges directions whose quantised components match, summing their weights, and drops entries
    /// whose weight is zero, negative, NaN or infinite. The first vector seen for a key is kept,
    /// and output follows first-appearance order. For example, vectors A, B, A with weights 2, 0, 3
    /// give ([A], [5]).
    /// </summary>
    private static (Vector3f[] Directions, float[] Weights) CompactWeightedEnergyDirections(Vector3f[]? vectors, float[]? weights)
    {
        // Null, empty or mismatched inputs are returned unchanged, apart from nulls becoming empty
        // arrays.
        if (vectors == null || weights == null || vectors.Length == 0 || weights.Length != vectors.Length)
            return (vectors ?? Array.Empty<Vector3f>(), weights ?? Array.Empty<float>());

        var indexByDirection = new Dictionary<(int X, int Y, int Z), int>(vectors.Length);
        var compactedVectors = new List<Vector3f>(vectors.Length);
        var compactedWeights = new List<float>(vectors.Length);

        for (int i = 0; i < vectors.Length; i++)
        {
            float weight = weights[i];
            if (weight <= 0f || float.IsNaN(weight) || float.IsInfinity(weight))
                continue;

            Vector3f vector = vectors[i];
            var key = (
                QuantizeDirectionComponent(vector.X),
                QuantizeDirectionComponent(vector.Y),
                QuantizeDirectionComponent(vector.Z));

            if (indexByDirection.TryGetValue(key, out int compactIndex))
            {
                compactedWeights[compactIndex] += weight;
                continue;
            }

            indexByDirection[key] = compactedVectors.Count;
            compactedVectors.Add(vector);
            compactedWeights.Add(weight);
        }

        return (compactedVectors.ToArray(), compactedWeights.ToArray());
    }

    /// <summary>
    /// Samples the sun every minuteStep minutes over the requested hours, or over a whole day when
    /// fullDay is set. It returns the direct sun directions weighted by direct normal energy,
    /// followed by one entry for each sky patch that received diffuse energy. Alongside these it
    /// returns the summed horizontal energy and the count of direct morning directions.
    /// </summary>
    private SunEnergySeries GenerateProjectSunEnergySeries(
        double latitude,
        double longitude,
        int month,
        int day,
        int startHour,
        int endHour,
        int minuteStep,
        int sky,
        bool fullDay)
    {
        // The step is held to 1–60 minutes, which also guards the divisions below against zero.
        minuteStep = Math.Clamp(minuteStep, 1, 60);
        int durationMinutes = fullDay ? 1440 : GetHourRangeDurationMinutes(startHour, endHour);
        int startMinuteOfDay = (fullDay ? 0 : Math.Clamp(startHour, 0, 23)) * 60;
        // Weather-driven skies compute sun positions in local standard time; the other sky
        // settings use civil local time.
        SolarTimeMode solarTimeMode = sky == (int)SkyStatus.AsPerWeather ? SolarTimeMode.LocalStandardTime : SolarTimeMode.CivilLocalTime;
        TimeZoneInfo solarTimeZone = Helpers.GetTimeZoneInfoForLocation(latitude, longitude);
        DateTime solarDate = CreateSolarDateTime(month, day, 0);
        HourlyWeatherData[]? hourlyWeatherData = sky == (int)SkyStatus.AsPerWeather
            ? SyrarixData.GlobalSettings?.HourlyWeatherData
            : null;

        TregenzaSkyPatch[] diffusePatches = GenerateProjectTregenzaSkyPatches();
        double[] diffusePatchWeights = new double[diffusePatches.Length];

        var vectors = new List<Vector3f>(durationMinutes / minuteStep + 1);
        var weights = new List<float>(durationMinutes / minuteStep + 1);
        double totalEnergy = 0.0;
        int morningDirections = 0;
        double northOffset = ProjectNorthDegrees;

        for (int offset = 0; offset < durationMinutes; offset += minuteStep)
        {
            // The last step can be shorter than the others. A 130-minute span with 60-minute steps
            // gives steps of 60, 60 and 10 minutes, sampled at midpoints 30, 90 and 125.
            int stepMinutes = Math.Min(minuteStep, durationMinutes - offset);
            int midpointMinutesSinceStart = offset + stepMinutes / 2;
            // DivRem carries minutes past midnight into the next date. A start at hour 23 (1380)
            // plus a 90-minute midpoint gives 1470, so the date moves one day ahead and the minute
            // of day becomes 30.
            DateTime midpointDate = solarDate.AddDays(Math.DivRem(startMinuteOfDay + midpointMinutesSinceStart, 1440, out int midpointMinuteOfDay));
            int midpointHour = midpointMinuteOfDay / 60;
            int midpointMinute = midpointMinuteOfDay % 60;

            Vector3f sunVector = Helpers.GenerateSunVectorAtTime(
                latitude,
                longitude,
                solarTimeZone,
                midpointDate.Month,
                midpointDate.Day,
                midpointHour,
                midpointMinute,
                false, solarTimeMode);

            // Steps with the sun on or below the horizon add no energy, no diffuse share and no
            // direction.
            if (sunVector.Z <= 0f)
                continue;

            // Energy is looked up by the hour in which the step starts, while the sun position and
            // day of year come from the step's midpoint.
            DateTime segmentDate = solarDate.AddDays(Math.DivRem(startMinuteOfDay + offset, 1440, out int segmentMinuteOfDay));
            int segmentHour = segmentMinuteOfDay / 60;
            // The day of year is taken in the fixed SolarDateYear, so results do not shift with
            // the current calendar year.
            int dayOfYear = new DateTime(SolarDateYear, midpointDate.Month, midpointDate.Day).DayOfYear;
            SunEnergyStep energyStep = ComputeSolarEnergyStep(
                sky,
                sunVector.Z,
                dayOfYear,
                segmentDate.Month,
                segmentDate.Day,
                segmentHour,
                stepMinutes,
                hourlyWeatherData);

            totalEnergy += Math.Max(0.0, energyStep.HorizontalEnergy);

            double stepHours = stepMinutes / 60.0;
            // Turns per-step energies into rates by dividing by the step length in hours and
            // scaling by 1000. For example, 0.25 over a 30-minute step gives 500. The guard keeps
            // a zero-length step from dividing by zero.
            double directNormalIrradiance = stepHours > 0.0 ? energyStep.DirectNormalEnergy * 1000.0 / stepHours : 0.0;
            double diffuseHorizontalIrradiance = stepHours > 0.0 ? energyStep.DiffuseHorizontalEnergy * 1000.0 / stepHours : 0.0;
            // The Perez sky is evaluated with the sun rotated to project north, so it lines up
            // with the patch directions it is compared against.
            Vector3f projectSunVector = Helpers.ApplyProjectNorthRotation(sunVector, northOffset);
            AccumulateTregenzaDiffuseEnergy(
                diffusePatches,
                diffusePatchWeights,
                projectSunVector,
                energyStep.DiffuseHorizontalEnergy,
                directNormalIrradiance,
                diffuseHorizontalIrradiance,
                dayOfYear);

            // Only steps with direct energy become direct directions. The morning count uses the
            // midpoint hour, so a step centred before 12:00 counts as morning.
            if (energyStep.DirectNormalEnergy > 0.0)
            {
                vectors.Add(projectSunVector);
                // Weights are stored as float and capped at float.MaxValue so the double-to-float
                // cast cannot overflow to infinity.
                weights.Add((float)Math.Min(energyStep.DirectNormalEnergy, float.MaxValue));
                if (midpointHour < 12)
                    morningDirections++;
            }
        }

        var combinedVectors = new List<Vector3f>(vectors.Count + diffusePatches.Length);
        var combinedWeights = new List<float>(weights.Count + diffusePatches.Length);
        combinedVectors.AddRange(vectors);
        combinedWeights.AddRange(weights);

        for (int i = 0; i < diffusePatches.Length; i++)
        {
            double patchEnergy = diffusePatchWeights[i];
            // Patches whose summed energy is not a positive finite number are left out of the
            // series.
            if (patchEnergy <= 0.0 || double.IsNaN(patchEnergy) || double.IsInfinity(patchEnergy))
                continue;

            combinedVectors.Add(diffusePatches[i].Direction);
            combinedWeights.Add((float)Math.Min(patchEnergy, float.MaxValue));
        }

        return new SunEnergySeries(combinedVectors.ToArray(), combinedWeights.ToArray(), totalEnergy, morningDirections);
    }

    /// <summary>
    /// Rebuilds the preview sun vector and the analysis directions for the current settings, then
    /// refreshes energy totals, the gradient range and colours. The branch is chosen by mode:
    /// planting first, then energy without shadow mode, then plain sun directions.
    /// </summary>
    private void GenerateSunVectors()
    {
        double lat = SyrarixData.GlobalSettings!.LocTime.Location.Item1;
        double lon = SyrarixData.GlobalSettings!.LocTime.Location.Item2;

        GetStartDateParts(out int month, out int day);

        // Shadow vector for current hour (preview) - in PROJECT coortinate system
        int currentHour = (int)ShadowHour.CurrentValue;
        // The preview vector for the shadow hour is updated before the task check, so it changes
        // even while an analysis task is running.
        _sunVector = GenerateProjectSunVectorAtTime(lat, lon, month, day, currentHour);

        lock (_lock)
        {
            // While a task is running, the direction rebuild is only marked pending and this call
            // returns without touching _sunVectors.
            if (_currentTask != null)
            {
                _pendingSunVectorsUpdate = true;
                return;
            }
        }

        int startHour = (int)StartHour.CurrentValue;
        int endHour = (int)EndHour.CurrentValue;

        if (IsPlantingModeActive)
        {
            _sunVectors = GeneratePlantingSunVectors(
                lat,
                lon,
                month,
                day,
                out _plantingSolarHours,
                out _numMorningDirections);
            // Planting mode has no energy weights. Clearing them, and rebuilding the lookups, must
            // happen before ComputeEnergy and the colour rebuild.
            _sunEnergyWeights = null;
            RebuildPlantingLookups();
            ComputeEnergy();

            UpdateEnergyGradientRange();
            GenerateColors();
            RebuildDualColorGradient();
            return;
        }

        if (EnergyMode.Active && !ShadowMode.Active)
        {
            SunEnergySeries energySeries = GenerateProjectSunEnergySeries(
                lat,
                lon,
                month,
                day,
                startHour,
                endHour,
                (int)TemporalResolution.CurrentValue,
                (int)SkyCondition.CurrentValue,
                fullDay: false);
            // In energy mode the series supplies the total energy itself, so ComputeEnergy is not
            // called here; it would return at once anyway because the weights are now set.
            _sunVectors = energySeries.Vectors;
            _sunEnergyWeights = energySeries.Weights;
            _totalClearSkyEnergy = energySeries.TotalEnergy;
            _numMorningDirections = energySeries.MorningDirections;
        }
        else
        {
                _sunVectors = GenerateProjectSunVectors(
                    lat,
                    lon,
                    month,
                    day,
                    startHour,
                    endHour,
                    out _numMorningDirections,
                    (int)TemporalResolution.CurrentValue,
                    SolarTimeMode.CivilLocalTime);
            // Clearing the weights lets ComputeEnergy work out the total from the unweighted
            // directions.
            _sunEnergyWeights = null;
            ComputeEnergy();
        }

        // Update Gradient Max for Hours
        UpdateEnergyGradientRange();

        // Colours are generated after _sunVectors is set, because the hour bin count depends on
        // the direction count.
        GenerateColors();
        RebuildDualColorGradient();
    }

    /// <summary>
    /// Makes sure the planting solar hours and category lookup match the given occlusion
    /// directions; when they do not, it regenerates the planting directions and returns those
    /// instead. A match needs one solar hour per direction and an N×N lookup. It also ensures that
    /// _colors holds the five planting colours.
    /// </summary>
    private Vector3f[] EnsureCurrentPlantingInputs(Vector3f[]? occlusionDirections)
    {
        int occlusionDirectionCount = occlusionDirections?.Length ?? 0;
        bool plantingMatchesOcclusion = occlusionDirections != null
            && _plantingSolarHours != null
            && _plantingCategoryLut != null
            && _plantingSolarHours.Length == occlusionDirectionCount
            && _plantingCategoryLut.Length == (long)occlusionDirectionCount * occlusionDirectionCount;

        if (!plantingMatchesOcclusion)
        {
            GetStartDateParts(out int month, out int day);
            _sunVectors = GeneratePlantingSunVectors(
                SyrarixData.GlobalSettings!.LocTime.Location.Item1,
                SyrarixData.GlobalSettings!.LocTime.Location.Item2,
                month,
                day,
                out _plantingSolarHours,
                out _numMorningDirections);
            RebuildPlantingLookups();
            occlusionDirections = _sunVectors;
        }

        if (_colors == null || _colors.Length != 5)
            _colors = GeneratePlantingColors();

        return occlusionDirections;
    }

    private void RebuildPlantingLookups()
    {
        // The lookup is built from the planting solar hours and the step length in hours; a
        // 15-minute resolution gives 0.25.
        _plantingCategoryLut = PlantingClassifier.BuildCategoryLut(_plantingSolarHours!, (float)(TemporalResolution.CurrentValue / 60.0));
    }

    /// <summary>
    /// Produces sun directions at the current temporal resolution for planting classification,
    /// rotated to project north. For each direction it outputs a solar hour measured from solar
    /// noon and offset by SeasonalBaselineHoursPerDay. Directions whose solar hour falls below that
    /// baseline, that is before solar noon, are counted as morning.
    /// </summary>
    private Vector3f[] GeneratePlantingSunVectors(
        double latitude,
        double longitude,
        int month,
        int day,
        out float[] solarHours,
        out int numMorningDirections)
    {
        Vector3f[] projectVectors = Helpers.GenerateSunVectorsWithTimes(
            latitude,
            longitude,
            month,
            day,
            0,
            0,
            out float[] solarTimes,
            (int)TemporalResolution.CurrentValue,
            SolarTimeMode.CivilLocalTime);

        double solarNoonTime = Helpers.EstimateSolarNoonLocalHour(latitude, longitude, month, day);
        solarHours = new float[solarTimes.Length];
        numMorningDirections = 0;
        for (int i = 0; i < solarTimes.Length; i++)
        {
            // With solar noon at 12.3 and a sample at 9.3, the value is the baseline minus 3, so
            // that sample counts as morning.
            solarHours[i] = (float)(solarTimes[i] - solarNoonTime + SeasonalBaselineHoursPerDay);
            if (solarHours[i] < SeasonalBaselineHoursPerDay)
                numMorningDirections++;
        }

        double northOffset = ProjectNorthDegrees;
        for (int i = 0; i < projectVectors.Length; i++)
            projectVectors[i] = Helpers.ApplyProjectNorthRotation(projectVectors[i], northOffset);

        return projectVectors;
    }

    /// <summary>
    /// Puts back the start and end hours saved for day mode, then re-applies the shadow hour
    /// limits. A NaN in either saved hour means there is nothing to restore; the snap flag then
    /// makes UpdateShadowHourConstraints set the range to the first and last sunlit hours instead.
    /// </summary>
    private void RestoreDayModeHourRange()
    {
        if (double.IsNaN(_dayModeStartHour) || double.IsNaN(_dayModeEndHour))
        {
            _snapHoursOnDateChange = true;
            UpdateShadowHourConstraints();
            return;
        }

        // The flag stays raised while both hours are written, and the finally block clears it even
        // if a setter throws.
        _updatingTimeBindingConstraints = true;
        try
        {
            StartHour.CurrentValue = _dayModeStartHour;
            EndHour.CurrentValue = _dayModeEndHour;
        }
        finally
        {
            _updatingTimeBindingConstraints = false;
        }
        UpdateShadowHourConstraints();
    }

    /// <summary>
    /// Limits the shadow hour slider to whole hours when the sun is above the horizon on the active
    /// date, by testing hours 0 through 23. When no hour is sunlit, the full 0–23 range is used.
    /// With _reportShadowHourUnclamped set, the slider always spans 0–23. If a snap is pending, the
    /// start and end hours are set to the sunlit range.
    /// </summary>
    private void UpdateShadowHourConstraints()
    {
        double lat = SyrarixData.GlobalSettings!.LocTime.Location.Item1;
        double lon = SyrarixData.GlobalSettings!.LocTime.Location.Item2;

        GetActiveStartDateParts(out int month, out int day);

        int firstSunUp = -1;
        int lastSunUp = -1;

        for (int h = 0; h < 24; h++)
        {
            Vector3f v = GenerateProjectSunVectorAtTime(lat, lon, month, day, h);
            if (v.Z > 0)
            {
                if (firstSunUp == -1)
                    firstSunUp = h;
                lastSunUp = h;
            }
        }

        if (firstSunUp == -1)
        {
            firstSunUp = 0;
            lastSunUp = 23;
        }

        int minConstraint = _reportShadowHourUnclamped ? 0 : firstSunUp;
        int maxConstraint = _reportShadowHourUnclamped ? 23 : lastSunUp;

        ShadowHour.MinValue = minConstraint;
        ShadowHour.MaxValue = maxConstraint;

        _updatingTimeBindingConstraints = true;
        try
        {
            // The current shadow hour is moved inside the new limits; a value already inside them
            // is left alone.
            if (ShadowHour.CurrentValue < minConstraint)
                ShadowHour.CurrentValue = minConstraint;
            else if (ShadowHour.CurrentValue > maxConstraint)
                ShadowHour.CurrentValue = maxConstraint;

            if (_snapHoursOnDateChange)
            {
                // The snap always uses the sunlit hours, even when the slider itself is unclamped.
                StartHour.CurrentValue = firstSunUp;
                EndHour.CurrentValue = lastSunUp;
                _snapHoursOnDateChange = false;
            }
        }
        finally
        {
            _updatingTimeBindingConstraints = false;
        }
    }


    /// <summary>
    /// Rebuilds the colour table for the active mode. Planting mode gets the five category colours.
    /// Energy mode without shadow mode gets a lookup across 0 to the active energy maximum. The
    /// other modes get hour colours. Like GenerateSunVectors, it only marks a pending update while
    /// a task is running.
    /// </summary>
    private void GenerateColors()
    {
        lock (_lock)
        {
            if (_currentTask != null)
            {
                _pendingColorsUpdate = true;
                return;
            }
        }

        if (IsPlantingModeActive)
        {
            _colors = GeneratePlantingColors();
            return;
        }

        int generatedBins;
        if (EnergyMode.Active && !ShadowMode.Active)
        {
            _colors = GenerateEnergyValueColors(EnergyColorLutSize, GetActiveEnergyGradientMax());
        }
        else if (SeasonMode.Active && _seasonalMaxHours > 0)
        {
            // Seasonal mode: thresholds based on the seasonal maximum
            generatedBins = _sunVectors != null ? Math.Max(AnalysisHours, _sunVectors.Length + 1) : AnalysisHours;
            _colors = GenerateHoursColors(generatedBins, (int)TemporalResolution.CurrentValue, _seasonalMaxHours);
        }
        else
        {
            // Regular day mode: fixed thresholds
            generatedBins = _sunVectors != null ? Math.Max(AnalysisHours, _sunVectors.Length + 1) : AnalysisHours;
            _colors = GenerateHoursColors(generatedBins, (int)TemporalResolution.CurrentValue, MaxSunHours.CurrentValue);
        }

    }

    /// <summary>
    /// The five planting colours, always in this order; EnsureCurrentPlantingInputs relies on the
    /// length of 5 to spot a planting table.
    /// </summary>
    private Color[] GeneratePlantingColors() =>
    [
        PlantingSunnyColor.Color,
        PlantingPartialShadeColor.Color,
        PlantingShadeColor.Color,
        PlantingOpenShadeColor.Color,
        PlantingMixedColor.Color
    ];

    /// <summary>
    /// Uses the seasonal energy maximum when seasonal mode is on and a maximum exists, otherwise
    /// the day maximum, and falls back to 1.0 when neither is positive.
    /// </summary>
    private double GetActiveEnergyGradientMax()
    {
        if (SeasonMode.Active && _seasonalMaxEnergy > 0)
            return _seasonalMaxEnergy;
        return _energyGradientMax > 0 ? _energyGradientMax : 1.0;
    }

    /// <summary>
    /// Sorts the gradient stops by position before handing them to the stepped colour builder,
    /// which needs them in ascending order.
    /// </summary>
    private Color[] GenerateEnergyValueColors(int colorCount, double maxEnergy)
    {
        var sortedStops = EnergyGradient.Stops.OrderBy(s => s.Position).ToList();
        return GenerateEnergyValueColors(
            colorCount,
            maxEnergy,
            sortedStops,
            EnergyGradient.FilterStart.CurrentValue,
            EnergyGradient.FilterEnd.CurrentValue);
    }

    /// <summary>
    /// Builds a stepped colour table of colorCount entries spread evenly from position 0 to 1. Each
    /// entry takes the colour of the last stop, not counting the final stop, whose position is at
    /// or below it, without blending. Entries outside the filter window get the muted colour. At
    /// least one stop is required.
    /// </summary>
    private Color[] GenerateEnergyValueColors(
        int colorCount,
        double maxEnergy,
        List<GradientStop> sortedStops,
        double filterStart,
        double filterEnd)
    {
        colorCount = Math.Max(1, colorCount);
        maxEnergy = Math.Max(maxEnergy, 0.000001);

        var colors = new Color[colorCount];
        // Filters that reach within 0.001 of both ends count as no filter.
        bool hasFilter = filterStart > 0.001 || filterEnd < 0.999;
        int lastStopIndex = sortedStops.Count - 1;

        for (int i = 0; i < colorCount; i++)
        {
            // With one entry the position is 0; otherwise entry i of n sits at i/(n−1), so 5
            // entries give 0, 0.25, 0.5, 0.75 and 1.
            double position = colorCount > 1 ? i / (double)(colorCount - 1) : 0.0;

            if (hasFilter && (position < filterStart || position > filterEnd))
            {
                colors[i] = _mutedColor;
                continue;
            }

            float t = (float)position;
            Color stepColor = sortedStops[0].Color;

            // With stops at 0, 0.5 and 1 and t = 0.7, stop 0 is passed, then stop 0.5, and the
            // loop ends before the last stop, giving the colour of the 0.5 stop.
            for (int stopIndex = 0; stopIndex < lastStopIndex; stopIndex++)
            {
                if (t < sortedStops[stopIndex].Position)
                    break;

                stepColor = sortedStops[stopIndex].Color;
            }

            colors[i] = stepColor;
        }

        return colors;
    }

    /// <summary>
    /// Compute directional clear-sky energy from the current sun directions.
    /// </summary>
    private void ComputeEnergy()
    {
        // The weighted energy series already set the total, so there is nothing to recompute.
        if (EnergyMode.Active && !ShadowMode.Active && _sunEnergyWeights != null)
            return;

        if (_sunVectors == null || _sunVectors.Length == 0)
        {
            _totalClearSkyEnergy = 0;
            return;
        }

        GetStartDateParts(out int month, out int day);
        int timestepInMinutes = (int)TemporalResolution.CurrentValue;
        // The total comes from the sun directions, the timestep, the day of year in the fixed
        // SolarDateYear, and the clearness index for the selected sky condition.
        int dayOfYear = new DateTime(SolarDateYear, month, day).DayOfYear;
        double clearnessIndex = GetClearnessIndex((int)SkyCondition.CurrentValue);
        _totalClearSkyEnergy = Helpers.ComputeTotalEnergy(
            _sunVectors,
            timestepInMinutes,
            dayOfYear,
            clearnessIndex);
    }

    private void UpdateEnergyGradientRange()
    {
        // The gradient bounds are written on the UI thread. The lambda reads _energyGradientMax
        // when it runs, not when it was queued.
        RhinoApp.InvokeOnUiThread(() =>
        {
            EnergyGradient.Decimal.CurrentValue = 0;
            EnergyGradient.MinValue.CurrentValue = 0;
            EnergyGradient.MaxValue.CurrentValue = _energyGradientMax;
        });
    }

    protected override void PerformAnalysis(ObjectManagementEventArgs data)
    {
        // A generation of −1 means the run is never treated as stale.
        PerformAnalysis(data, -1);
    }

    protected override void PerformAnalysis(ObjectManagementEventArgs data, int generation)
    {
        try
        {
            PerformAnalysisCore(data, generation);
        }
        catch (ExternalException ex)
        {
            // Only native external exceptions are caught and turned into a limit report carrying
            // the exception message; other exceptions pass on to the caller.
            ReportSunlightGridLimit(
                "Sunlight analysis stopped after a native GPU error.\n\n" + ex.Message,
                "native-gpu-error:" + ex.Message);
        }
    }

    private bool ShouldContinueAnalysis(int generation)
    {
        // A negative generation always continues; otherwise the run must still be the current one.
        return generation < 0 || IsAnalysisRunCurrent(generation);
    }

    /// <summary>
    /// A seasonal run keeps going only while the manager is not disposed, no stop has been asked
    /// for, the token is not cancelled and the generation is current.
    /// </summary>
    private bool ShouldContinueSeasonalAnalysis(int generation, CancellationToken token)
    {
        return !_isDisposed && !_seasonalAnalysisStopRequested && !token.IsCancellationRequested && ShouldContinueAnalysis(generation);
    }

    private void RequestSeasonalAnalysisStop(string reason = "", bool updateUi = true, bool updateLiveBinding = false, bool pause = false)
    {
        // Whether a run was active is read before the stop flag is set. It decides the global stop
        // below when no cancellation source exists.
        bool activeSeasonalRun =
            _seasonalAnalysisInProgress ||
            _seasonalAnalysisCts != null ||
            IsSimulationRunning.Active;
        _seasonalAnalysisStopRequested = true;
        _seasonalAnalysisPauseRequested = pause;
        // A pause marks the run as paused and not completed, and drops any queued rerun so the
        // paused state is not overwritten.
        if (pause)
        {
            _seasonalAnalysisPaused = true;
            _seasonalAnalysisCompleted = false;
            ClearPendingAnalysisRerun();
        }
        CancellationTokenSource? cts = _seasonalAnalysisCts;
        if (cts != null)
        {
            JobCancellationManager.Stop(cts, true, reason);
            // If the job manager left the source uncancelled, it is cancelled directly; any
            // exception from Cancel is ignored.
            if (!cts.IsCancellationRequested)
            {
                try { cts.Cancel(); } catch { }
            }
        }
        else if (activeSeasonalRun)
        {
            JobCancellationManager.Stop(true, reason);
        }

        if (updateUi && !_isDisposed)
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                IsSimulationRunning.Active = false;
                if (updateLiveBinding && IsLive.Active)
                    IsLive.Active = false;
                Rhino.UI.StatusBar.HideProgressMeter();
                Rhino.UI.StatusBar.ClearMessagePane();
            });
        }
    }

    /// <summary>
    /// Stops the seasonal run as a pause, which also turns off the live binding.
    /// </summary>
    public void PauseSeasonalAnalysis()
    {
        RequestSeasonalAnalysisStop(updateLiveBinding: true, pause: true);
    }

    /// <summary>
    /// Restarts or continues a seasonal run from the timeline position. Returns false when the
    /// toggle is off, seasonal mode is off, shadow mode is on, or a finished recording already
    /// holds every day. Stale or finished recordings are cleared first, so the run starts from day
    /// 0.
    /// </summary>
    public bool ResumeSeasonalAnalysis()
    {
        if (!Toggle.Active || !SeasonMode.Active || ShadowMode.Active)
            return false;
        if (_daySnapshots != null && _daySnapshots.Count > 0 && !IsSeasonalRecordingCurrent())
            ResetSeasonalPlaybackState(clearSnapshots: true);
        // A complete run holds SimulationDuration + 1 snapshots, one for each day including both
        // ends, so there is nothing left to resume.
        if (_seasonalAnalysisCompleted && !_seasonalAnalysisPaused &&
            _daySnapshots != null && _daySnapshots.Count == (int)Math.Round(SimulationDuration.CurrentValue) + 1)
            return false;
        if (_seasonalAnalysisCompleted && !_seasonalAnalysisPaused)
            ResetSeasonalPlaybackState(clearSnapshots: true);

        // A running analysis only needs the next day index. Otherwise the recording is cut back to
        // the timeline day and restored before resuming.
        _seasonalResumeStartIndex = _seasonalAnalysisInProgress
            ? GetSeasonalResumeStartIndexFromTimeline()
            : PrepareSeasonalResumeFromTimeline();
        // It only counts as a resume when snapshots remain to continue from; otherwise the run
        // starts fresh.
        _seasonalResumeRequested = _daySnapshots != null && _daySnapshots.Count > 0;
        _seasonalAnalysisStartRequested = true;
        _seasonalAnalysisPaused = false;
        _seasonalAnalysisPauseRequested = false;
        RhinoApp.InvokeOnUiThread(() =>
        {
            if (!IsLive.Active)
                IsLive.Active = true;
            IsSimulationRunning.Active = true;
        });

        TriggerAnalysis(new ObjectManagementEventArgs());
        return true;
    }

    /// <summary>
    /// Returns the index of the day after the timeline position, clamped to the recorded days, or 0
    /// with no snapshots. With 10 snapshots, a position of 4.6 rounds to 4 and gives 5; a position
    /// of 20 clamps to 9 and gives 10.
    /// </summary>
    private int GetSeasonalResumeStartIndexFromTimeline()
    {
        if (_daySnapshots == null || _daySnapshots.Count == 0)
            return 0;

        int currentDayIndex = (int)Math.Round(TimelinePosition.CurrentValue);
        currentDayIndex = Math.Clamp(currentDayIndex, 0, _daySnapshots.Count - 1);
        return currentDayIndex + 1;
    }

    /// <summary>
    /// Clears every seasonal pause, resume, start and completion flag before stopping, so the next
    /// start does not resume from old snapshots. Statistics and queued work are cleared as well,
    /// and the live binding is turned off.
    /// </summary>
    public void CancelSeasonalAnalysis()
    {
        _seasonalAnalysisPaused = false;
        _seasonalAnalysisPauseRequested = false;
        _seasonalResumeRequested = false;
        _seasonalAnalysisStartRequested = false;
        _seasonalAnalysisCompleted = false;
        _seasonalAnalysisStopRequested = true;
        ClearStatisticsAndInvalidate();
        CancelQueuedAnalysisWork();
        RequestSeasonalAnalysisStop(updateLiveBinding: true);
    }

    /// <summary>
    /// Cuts the recording back to the timeline day, restores that day's results onto the analysis
    /// meshes, and returns the index at which recording should continue. With 10 snapshots and the
    /// timeline at 3, days 4–9 are removed and the method returns 4. Any failure clears the
    /// recording and returns 0.
    /// </summary>
    private int PrepareSeasonalResumeFromTimeline()
    {
        if (_daySnapshots == null || _daySnapshots.Count == 0)
            return 0;

        if (!IsSeasonalRecordingCurrent())
        {
            ResetSeasonalPlaybackState(clearSnapshots: true);
            return 0;
        }

        int currentDayIndex = GetSeasonalResumeStartIndexFromTimeline() - 1;

        int removeStartAt = currentDayIndex + 1;
        if (_daySnapshots.Count > removeStartAt)
            _daySnapshots.RemoveRange(removeStartAt, _daySnapshots.Count - removeStartAt);
        if (_dayBackSnapshots != null && _dayBackSnapshots.Count > removeStartAt)
            _dayBackSnapshots.RemoveRange(removeStartAt, _dayBackSnapshots.Count - removeStartAt);

        var analysisMeshes = AnalysisMeshesCache;
        var snapshot = _daySnapshots[currentDayIndex];
        var backSnapshot = _dayBackSnapshots != null && currentDayIndex < _dayBackSnapshots.Count
            ? _dayBackSnapshots[currentDayIndex]
            : null;
        if (!RestoreSeasonalSnapshot(analysisMeshes, snapshot, backSnapshot))
        {
            ResetSeasonalPlaybackState(clearSnapshots: true);
            return 0;
        }

        // _isLiveFollowing is raised only while the timeline is written, and the maximum is
        // lowered to the kept day so the slider cannot run past it.
        _isScrubbing = false;
        _lastDisplayedDayIndex = -1;
        _isLiveFollowing = true;
        TimelinePosition.MaxValue = currentDayIndex;
        TimelinePosition.CurrentValue = currentDayIndex;
        _isLiveFollowing = false;

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            doc.RedrawFast();
        });

        return removeStartAt;
    }

    /// <summary>
    /// Shows the stored seasonal result for the day under the timeline without changing the
    /// recording. It returns false when there are no snapshots, the recording is stale, or the
    /// restore fails; the last two also clear the recording.
    /// </summary>
    private bool RestoreSeasonalSnapshotForCurrentTimeline()
    {
        if (_daySnapshots == null || _daySnapshots.Count == 0)
            return false;
        if (!IsSeasonalRecordingCurrent())
        {
            ResetSeasonalPlaybackState(clearSnapshots: true);
            return false;
        }

        int dayIndex = (int)Math.Round(TimelinePosition.CurrentValue);
        dayIndex = Math.Clamp(dayIndex, 0, _daySnapshots.Count - 1);
        var analysisMeshes = AnalysisMeshesCache;
        var snapshot = _daySnapshots[dayIndex];
        var backSnapshot = _dayBackSnapshots != null && dayIndex < _dayBackSnapshots.Count
            ? _dayBackSnapshots[dayIndex]
            : null;
        if (!RestoreSeasonalSnapshot(analysisMeshes, snapshot, backSnapshot))
        {
            ResetSeasonalPlaybackState(clearSnapshots: true);
            return false;
        }

        // The view counts as scrubbing only when live mode is off.
        _isScrubbing = !IsLive.Active;
        _lastDisplayedDayIndex = dayIndex;
        _isLiveFollowing = true;
        TimelinePosition.MaxValue = _daySnapshots.Count - 1;
        TimelinePosition.CurrentValue = dayIndex;
        _isLiveFollowing = false;

        RestoreSeasonalResultLookups(analysisMeshes);

        RhinoApp.InvokeOnUiThread(() =>
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            doc.RedrawFast();
        });

        return true;
    }

    /// <summary>
    /// Copies the cached seasonal latent maps and final result state back into the analysis meshes
    /// and the manager's fields, then recomputes statistics. Maps are copied only when the cache
    /// has one entry per mesh and each map's length equals the mesh's bitmap width times height.
    /// </summary>
    private void RestoreSeasonalResultLookups(AnalysisMesh[]? analysisMeshes)
    {
        if (_seasonalLatentCache != null && analysisMeshes != null && analysisMeshes.Length == _seasonalLatentCache.Length)
        {
            for (int i = 0; i < analysisMeshes.Length; i++)
            {
                var analysisMesh = analysisMeshes[i];
                if (analysisMesh == null)
                    continue;

                int pixelCount = Math.Max(0, analysisMesh.BitmapWidth * analysisMesh.BitmapHeight);
                // The cache is cloned so later edits to a mesh's map cannot change the cached
                // seasonal result.
                if (_seasonalLatentCache[i] != null && _seasonalLatentCache[i].Length == pixelCount)
                    analysisMesh.LatentMap = (float[])_seasonalLatentCache[i].Clone();
                if (_seasonalBackLatentCache != null &&
                    _seasonalBackLatentCache[i] != null &&
                    _seasonalBackLatentCache[i].Length == pixelCount)
                {
                    analysisMesh.BackLatentMap = (float[])_seasonalBackLatentCache[i].Clone();
                }
            }
        }

        // Vectors, weights and total energy are restored together, and only when cached vectors
        // exist, so they always come from the same run.
        if (_seasonalResultSunVectors != null)
        {
            _sunVectors = _seasonalResultSunVectors;
            _sunEnergyWeights = _seasonalResultEnergyWeights;
            _totalClearSkyEnergy = _seasonalResultEnergy;
        }

        if (_seasonalResultColors != null)
            _colors = _seasonalResultColors;

        if (_seasonalMaxHours > 0)
        {
            Gradient.Decimal.CurrentValue = 0;
            Gradient.MinValue.CurrentValue = 0;
            Gradient.MaxValue.CurrentValue = _seasonalMaxHours;
        }
        // The energy gradient is reset only in energy mode and only when a seasonal energy maximum
        // exists.
        if (EnergyMode.Active && _seasonalMaxEnergy > 0)
        {
            EnergyGradient.Decimal.CurrentValue = 0;
            EnergyGradient.MinValue.CurrentValue = 0;
            EnergyGradient.MaxValue.CurrentValue = _seasonalMaxEnergy;
        }

        ComputeStatisticsNow();
    }
}
