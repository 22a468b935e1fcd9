using syrarix.Data;

namespace syrarix.Core.Weather;

public static class WindComfortAssessor
{
    /// <summary>
    /// Pedestrian-wind comfort classification per probe.
    ///
    /// The standard controls both the wind-speed threshold ladder AND the
    /// classification scheme:
    /// - Lawson / LDDC use nested thresholds: e.g. Lawson CC takes the
    ///   highest exceeded level across {4, 6, 8, 10} m/s.
    /// - NEN 8100 uses exceedance-probability bins against 5 m/s and 15 m/s.
    ///
    /// Internally: maps wind directions to nearest sector, computes per-hour local
    /// wind speeds for the given <paramref name="useWindRose"/> mode, counts
    /// threshold crossings per probe, and converts to category.
    /// </summary>
    /// <param name="speedRatios">[numSectors][numProbes]  — ratio of local wind speed to met speed at each probe, per sector.</param>
    /// <param name="numSectors">Number of directional sectors.</param>
    /// <param name="hourly">Hourly weather measurements.</param>
    /// <param name="standard">Which Lawson / NEN8100 scheme to apply.</param>
    /// <param name="useWindRose">
    ///   When true, each hour uses the speed ratio of the sector nearest its observed wind direction (the default).
    ///   When false, the speed ratios are averaged across all sectors and applied to every hour.
    /// </param>
    public static WindComfortAssessment Assess(
        float[][] speedRatios, int numSectors,
        HourlyWeatherData[] hourly,
        ComfortStandard standard,
        bool useWindRose = true)
    {
        // Only the first probe array sets the probe count; every sector array is indexed by it, so
        // a shorter array in any sector throws IndexOutOfRange later in the loops.
        if (speedRatios == null || speedRatios.Length == 0)
            throw new ArgumentException("Speed ratios must not be null or empty.", nameof(speedRatios));
        if (hourly == null || hourly.Length == 0)
            throw new ArgumentException("Hourly data must not be null or empty.", nameof(hourly));

        // Both classifiers divide counts by numHours, which the check on hourly keeps non-zero.
        int numProbes = speedRatios[0].Length;
        int numHours = hourly.Length;

        var result = new WindComfortAssessment
        {
            ProbeCategories = new ComfortCategory[numProbes],
            ExceedanceProbabilities = new float[numProbes],
            SafetyExceedance = new float[numProbes],
            Standard = standard,
        };

        // When wind-rose weighting is enabled use all sectors; otherwise average the ratios across sectors
        float[][] useSpeedRatios;
        // Averaging leaves a single row, so the sector count drops to 1 and every hour reads index
        // 0. With ratios 0.8, 1.0, 1.2 the probe gets 1.0.
        if (!useWindRose)
        {
            // Non-rose mode: average across all sectors (equivalent to uniform weighting)
            var avgRatios = new float[numProbes];
            for (int p = 0; p < numProbes; p++)
            {
                float sum = 0;
                for (int s = 0; s < numSectors; s++) sum += speedRatios[s][p];
                avgRatios[p] = sum / numSectors;
            }
            useSpeedRatios = [avgRatios];
            // hourSectors stays all zero in this mode, which matches the single averaged row at
            // index 0.
            numSectors = 1; // only one "sector"
        }
        else
        {
            useSpeedRatios = speedRatios;
        }

        // Precompute sector indices for each hour (only meaningful in rose mode)
        var hourSectors = new int[numHours];
        // In rose mode numSectors must equal speedRatios.Length, because NearestSector returns
        // indices up to numSectors - 1.
        if (useWindRose)
        {
            for (int h = 0; h < numHours; h++)
                hourSectors[h] = WindRoseAnalyzer.NearestSector((float)hourly[h].WindDirection, numSectors);
        }

        // An unrecognized standard matches no case, so the result keeps its zeroed arrays and
        // every probe reads as the default category.
        switch (standard)
        {
            case ComfortStandard.Lawson2001:
                // AssessLawsonThresholds reads exactly four thresholds (indices 0-3), in ascending
                // order, so every ladder passed to it needs four rising values.
                AssessLawsonThresholds(useSpeedRatios, hourly, hourSectors, numProbes, numHours, result,
                    thresholds: [4f, 6f, 8f, 10f], safetyLimit: 0.022f);
                break;
            case ComfortStandard.LawsonLDDC:
                AssessLawsonThresholds(useSpeedRatios, hourly, hourSectors, numProbes, numHours, result,
                    thresholds: [2.5f, 4f, 6f, 8f], safetyLimit: 0.022f);
                break;
            case ComfortStandard.NEN8100:
                AssessNEN8100(useSpeedRatios, hourly, hourSectors, numProbes, numHours, result);
                break;
        }

        return result;
    }

    // ---------- Lawson / LDDC threshold cascade ----------

    private static void AssessLawsonThresholds(
        float[][] speedRatios, HourlyWeatherData[] hourly, int[] hourSectors,
        int numProbes, int numHours, WindComfortAssessment assessment,
        float[] thresholds, float safetyLimit)
    {
        // Each probe is independent, so a probe's counters reset per outer iteration.
        for (int p = 0; p < numProbes; p++)
        {
            // Per-probe counters for each threshold
            var exceedCount = new int[thresholds.Length];
            int safetyExceedCount = 0;
            const float safetyThreshold = 15f;

            for (int h = 0; h < numHours; h++)
            {
                int sector = hourSectors[h];
                // Local speed is the ratio times the met speed. A ratio of 1.5 at 6 m/s gives 9
                // m/s, which exceeds 4, 6 and 8 but not 10.
                float localSpeed = speedRatios[sector][p] * (float)hourly[h].WindSpeed;

                for (int t = 0; t < thresholds.Length; t++)
                {
                    // The comparison is strict, so a speed exactly on a threshold does not count
                    // as an exceedance.
                    if (localSpeed > thresholds[t])
                        exceedCount[t]++;
                }

                if (localSpeed > safetyThreshold) safetyExceedCount++;
            }

            float safetyPct = (float)safetyExceedCount / numHours;
            assessment.SafetyExceedance[p] = safetyPct;

            // The safety check runs before the comfort ladder and overrides it. With 8760 hours,
            // 193 hours above 15 m/s (2.2%) is still not Safety, but 194 is.
            if (safetyPct > safetyLimit)
            {
                assessment.ProbeCategories[p] = ComfortCategory.Unsafe;
                assessment.ExceedanceProbabilities[p] = safetyPct;
            }
            else
            {
                // Highest threshold where >= 5% exceedance (Lawson's 95th-percentile rule)
                float pct0 = (float)exceedCount[0] / numHours;
                float pct1 = (float)exceedCount[1] / numHours;
                float pct2 = (float)exceedCount[2] / numHours;
                float pct3 = (float)exceedCount[3] / numHours;

                ComfortCategory cat;
                float exceedPct;

                // The ladder is tested from the highest threshold down, so the first level with at
                // least 5% exceedance wins.
                if (pct3 >= 0.05f) { cat = ComfortCategory.E; exceedPct = pct3; }
                else if (pct2 >= 0.05f) { cat = ComfortCategory.D; exceedPct = pct2; }
                else if (pct1 >= 0.05f) { cat = ComfortCategory.C; exceedPct = pct1; }
                else if (pct0 >= 0.05f) { cat = ComfortCategory.B; exceedPct = pct0; }
                else { cat = ComfortCategory.A; exceedPct = pct0; }

                assessment.ProbeCategories[p] = cat;
                assessment.ExceedanceProbabilities[p] = exceedPct;
            }
        }
    }

    // ---------- NEN 8100 exceedance-probability ladder ----------

    private static void AssessNEN8100(
        float[][] speedRatios, HourlyWeatherData[] hourly, int[] hourSectors,
        int numProbes, int numHours, WindComfortAssessment assessment)
    {
        for (int p = 0; p < numProbes; p++)
        {
            int exceed5Count = 0;
            int exceed15Count = 0;

            for (int h = 0; h < numHours; h++)
            {
                int sector = hourSectors[h];
                float localSpeed = speedRatios[sector][p] * (float)hourly[h].WindSpeed;

                // Both counters use strict > against 5 and 15 m/s, and an hour above 15 m/s also
                // counts toward 5 m/s.
                if (localSpeed > 5f) exceed5Count++;
                if (localSpeed > 15f) exceed15Count++;
            }

            float exceed5Pct = (float)exceed5Count / numHours;
            float exceed15Pct = (float)exceed15Count / numHours;

            // Under NEN 8100 the reported probability is always the 5 m/s exceedance, even when
            // the category is Safety.
            assessment.ExceedanceProbabilities[p] = exceed5Pct;
            assessment.SafetyExceedance[p] = exceed15Pct;
            // NEN 8100 safety: more than 0.3% of hours above 15 m/s is dangerous, more than 0.05%
            // a limited risk.
            assessment.SafetyCategories ??= new WindSafetyCategory[numProbes];
            assessment.SafetyCategories[p] = exceed15Pct > 0.003f ? WindSafetyCategory.Dangerous
                : exceed15Pct > 0.0005f ? WindSafetyCategory.LimitedRisk
                : WindSafetyCategory.NoRisk;

            ComfortCategory cat;
            // Safety uses > 5% of hours over 15 m/s here, unlike the 2.2% limit in the Lawson
            // ladders. The comfort bins use < at 2.5%, 5%, 10% and 20%, so exactly 5% falls in
            // Uncomfortable.
            if (exceed15Pct > 0.05f) cat = ComfortCategory.Unsafe;
            else if (exceed5Pct < 0.025f) cat = ComfortCategory.A;
            else if (exceed5Pct < 0.05f) cat = ComfortCategory.B;
            else if (exceed5Pct < 0.10f) cat = ComfortCategory.C;
            else if (exceed5Pct < 0.20f) cat = ComfortCategory.D;
            else cat = ComfortCategory.E;

            assessment.ProbeCategories[p] = cat;
        }
    }

    /// <summary>Calibrate the normalized 0..1 color scale onto the comfort scale.</summary>
    public static float CategoryToNormalized(ComfortCategory category, ComfortStandard standard)
    {
        // Color scale positions:
        //   0.0  → Comfortable / calm
        //   0.2  → Transitory
        //   0.4  → Uncomfortable
        //   0.6  → ShortTermDiscomfort
        //   0.8  → LongTermDiscomfort
        //   1.0  → Safety
        return category switch
        {
            ComfortCategory.A         => 0.0f,
            ComfortCategory.B          => 0.2f,
            ComfortCategory.C       => 0.4f,
            ComfortCategory.D => 0.6f,
            ComfortCategory.E  => 0.8f,
            ComfortCategory.Unsafe              => 1.0f,
            _ => 0.5f
        };
    }

    /// <summary>Places a safety category on the same 0..1 colour scale: no risk 0, limited risk
    /// 0.5, dangerous 1.</summary>
    public static float SafetyCategoryToNormalized(WindSafetyCategory category) => (int)category / 2f;
}
