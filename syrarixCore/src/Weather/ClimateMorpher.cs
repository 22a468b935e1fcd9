/*
 * Produces a morphed copy of historical weather records by applying per-month climate deltas. Each
 * record's calendar month selects the deltas: temperature and dew point get an additive shift,
 * precipitation a percentage change floored at zero, solar and illuminance fields a radiation
 * percentage, and infrared a one-percent-per-degree factor. Wind, pressure and sun-geometry fields
 * are copied unchanged, and the output keeps the input's order and count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace syrarix.Core.Weather;

public class ClimateMorpher
{
    public List<TmyProcessor.WeatherRecord> Morph(
        List<TmyProcessor.WeatherRecord> historical,
        MonthDeltas deltas)
    {
        var morphed = new List<TmyProcessor.WeatherRecord>(historical.Count);

        foreach (var t in historical)
        {
            // Month 1-12 becomes index 0-11, so each delta array needs twelve entries.
            int m = t.Time.Month - 1;
            double dT = deltas.DeltaTempC[m];
            double dPct = deltas.DeltaPrecipPct[m];
            // Percent becomes a fraction: -10 gives dRad -0.1 and a 0.9 multiplier below.
            double dRad = deltas.DeltaRadiationPct[m] / 100.0;

            // A Celsius delta can be added to Kelvin because the degree sizes match; shifting dew
            // point by the same amount keeps the gap between temperature and dew point.
            var newRecord = new TmyProcessor.WeatherRecord
            {
                Time = t.Time,

                // Apply Temperature Delta
                TempKelvin = t.TempKelvin + dT,
                DewKelvin = t.DewKelvin + dT,

                // Apply Radiation Delta
                GlobalSolarJoules = t.GlobalSolarJoules * (1.0 + dRad),

                // Approximate IR increase (blackbody physics)
                InfraredJoules = t.InfraredJoules * (1.0 + (dT * 0.01)),

                // Keep Wind Vectors as is, but scale Precipitation
                PrecipMeters = ScaleByPercentDelta(t.PrecipMeters, dPct),

                WindU = t.WindU,
                WindV = t.WindV,
                PressurePa = t.PressurePa,
                DniWh = t.DniWh * (1.0 + dRad),
                DhiWh = t.DhiWh * (1.0 + dRad),
                CosZenith = t.CosZenith,
                ExtraTerrestrialWh = t.ExtraTerrestrialWh,
                ExtraTerrestrialDirectWh = t.ExtraTerrestrialDirectWh,
                GlobalIllumLux = t.GlobalIllumLux * (1.0 + dRad),
                DirectNormalIllumLux = t.DirectNormalIllumLux * (1.0 + dRad),
                DiffuseHorizIllumLux = t.DiffuseHorizIllumLux * (1.0 + dRad),
                ZenithLuminanceCdM2 = t.ZenithLuminanceCdM2 * (1.0 + dRad)
            };

            morphed.Add(newRecord);
        }
        return morphed;
    }

    // Interpret as a percent (IPCC/WorldClim convention): +20 means historical * 1.20.
    // Values are clamped at 0 so extreme negatives (-100%) stay physical.
    private static double ScaleByPercentDelta(double value, double percentDelta)
    {
        // Example: -150 gives multiplier -0.5, which is clamped to 0, so precipitation becomes
        // zero.
        var multiplier = 1.0 + percentDelta / 100.0;
        if (multiplier < 0) multiplier = 0;
        return value * multiplier;
    }

    public struct MonthDeltas
    {
        public double[] DeltaTempC;       // Add to Temp
        public double[] DeltaPrecipPct;   // Percent change, +20 = +20%
        public double[] DeltaRadiationPct; // Cloudiness/Atmosphere effect
    }
}
