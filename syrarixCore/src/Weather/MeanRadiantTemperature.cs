using System;

namespace syrarix.Core.Weather
{
    /// <summary>
    /// Converts irradiance into a standing-person mean radiant temperature.
    ///
    /// Each receiver point carries six-direction factors, one per body face,
    /// split by ray hit class (sky, sunlit surface, shaded surface, missed
    /// ground) and accumulated as cosine-weighted ray counts.
    /// </summary>
    public static class MeanRadiantTemperature
    {
        public const double DefaultAlbedo = 0.2;
        public const double DefaultRelativeHumidity = 50.0;
        public const double PersonShortwaveAbsorptivity = 0.7;
        public const double PersonLongwaveEmissivity = 0.97;
        public const double SurfaceEmissivity = 0.95;
        public const double StefanBoltzmann = 5.670e-8;
        public const double ConvectiveHeatTransfer = 12.0;

        public const int DirectionFaceCount = 6;
        public const int DirectionChannelCount = 7;
        /// <summary>
        /// Each receiver point occupies 6 faces × 7 channels = 42 consecutive floats; point i
        /// starts at i × 42.
        /// </summary>
        public const int DirectionStride = DirectionFaceCount * DirectionChannelCount;
        public const int DirectionFaceDown = 1;
        public const int ChanSkyCos = 0;
        public const int ChanSunlitAlbCos = 1;
        public const int ChanShadedAlbCos = 2;
        public const int ChanSunlitCos = 3;
        public const int ChanShadedCos = 4;
        public const int ChanMissGroundCos = 5;
        public const int ChanHitEtCos = 6;
        public const int SampleSky = 0;
        public const int SampleSunlit = 1;
        public const int SampleShaded = 2;
        public const int SampleMissGround = 3;

        /// <summary>
        /// Order matches the faces written in AccumulateDirectionSample: up, down, +x, -x, +y, -y;
        /// vertical faces take 0.06 each and horizontal ones 0.22 each, summing to 1.
        /// </summary>
        public static readonly double[] PersonDirectionWeights = { 0.06, 0.06, 0.22, 0.22, 0.22, 0.22 };

        /// <summary>
        /// Returns how much incoming solar energy converts to latent evaporative
        /// cooling instead of surface heating.  Green cover evaporates readily,
        /// bare soil a little, dry hardscape almost none, water moderately.
        /// </summary>
        public static double EvaporativeFraction(string? materialName)
        {
            // Names are matched case-insensitively; any other name, including null, counts as dry
            // hardscape with no evaporation.
            if (string.Equals(materialName, "Grass", StringComparison.OrdinalIgnoreCase)) return 0.75;
            if (string.Equals(materialName, "Soil", StringComparison.OrdinalIgnoreCase)) return 0.45;
            if (string.Equals(materialName, "Water", StringComparison.OrdinalIgnoreCase)) return 0.85;
            return 0.0;
        }

        /// <summary>
        /// Absorbed share of solar energy: the opaque fraction less the
        /// reflected albedo, never below zero.
        /// </summary>
        public static double SolarAbsorptance(double albedo, double opacity = 1.0)
        {
            albedo = Math.Clamp(albedo, 0.0, 1.0);
            opacity = Math.Clamp(opacity, 0.0, 1.0);
            // Example: albedo 0.3 with opacity 1 absorbs 0.7; albedo above opacity gives 0 instead
            // of a negative share.
            return Math.Max(0.0, opacity - albedo);
        }

        /// <summary>
        /// Steady-state surface temperature for a horizontal layer exchanging
        /// radiation with the sky.  The sky only radiates at its own emissivity
        /// over the visible part of the sky; the rest of the hemisphere radiates
        /// as a blackbody at air temperature.
        /// </summary>
        public static double SurfaceTemperature(double airTempC, double skyViewFactor,
            double groundIrradiance, double surfaceAlbedo, double evaporativeFraction = 0.0,
            double relativeHumidity = DefaultRelativeHumidity, double opacity = 1.0)
        {
            surfaceAlbedo = Math.Clamp(surfaceAlbedo, 0.0, 1.0);
            evaporativeFraction = Math.Clamp(evaporativeFraction, 0.0, 1.0);
            skyViewFactor = Math.Clamp(skyViewFactor, 0.0, 1.0);
            groundIrradiance = Math.Max(0.0, groundIrradiance);
            double tAir = airTempC + 273.15;
            double tAir2 = tAir * tAir;
            double tAir4 = tAir2 * tAir2;
            double skyBlackbody = StefanBoltzmann * tAir4;
            double skyInfrared = SkyEmissivity(airTempC, relativeHumidity) * skyBlackbody;
            // Only the visible sky radiates at reduced emissivity; the obstructed part radiates as
            // a blackbody at air temperature, so at sky view 0 the net longwave term below is
            // zero.
            double sky = skyViewFactor * skyInfrared + (1.0 - skyViewFactor) * skyBlackbody;

            double absorptance = SolarAbsorptance(surfaceAlbedo, opacity) * (1.0 - evaporativeFraction);
            double solarIn = absorptance * groundIrradiance;
            // Linearised radiative loss, 4εσT³, plus a fixed convective coefficient; the lower
            // bound only guards the division.
            double convection = 4.0 * SurfaceEmissivity * StefanBoltzmann * tAir2 * tAir + ConvectiveHeatTransfer;
            if (convection < 1e-6) convection = 1e-6;
            // Temperature rise comes from absorbed solar less net longwave loss to the sky; the
            // sky term is never positive because the sky emissivity stays below one for ordinary
            // humidity.
            double dt = (solarIn + SurfaceEmissivity * (sky - skyBlackbody)) / convection;

            double result = airTempC + dt;

            // Clamp to a plausible range around the air temperature.
            const double deltaMin = 20.0;
            // Results are held within 20 K below to 80 K above air temperature so extreme inputs
            // cannot produce runaway surface temperatures.
            const double deltaMax = 80.0;
            if (result < airTempC - deltaMin) return airTempC - deltaMin;
            if (result > airTempC + deltaMax) return airTempC + deltaMax;
            return result;
        }

        // Incident shortwave on a horizontal plane: global irradiance where the
        // point is sunlit, diffuse where it is shaded.
        public static double IncidentShortwave(double ghi, double dhi, double sunlitFraction)
        {
            sunlitFraction = Math.Clamp(sunlitFraction, 0.0, 1.0);
            ghi = Math.Max(0.0, ghi);
            dhi = Math.Max(0.0, dhi);
            return sunlitFraction * ghi + (1.0 - sunlitFraction) * dhi;
        }

        // Energy balance of a standing person solved for Tmrt: absorbed
        // shortwave plus longwave received from the sky half and the ground half.
        public static double Calculate(double airTempC, double dni, double dhi, double ghi,
            double sunAltitudeRad, double shadowFactor, double skyViewFactor,
            double groundIrradiance, double surfaceAlbedo, double evaporativeFraction = 0.0,
            double relativeHumidity = DefaultRelativeHumidity)
        {
            surfaceAlbedo = Math.Clamp(surfaceAlbedo, 0.0, 1.0);
            evaporativeFraction = Math.Clamp(evaporativeFraction, 0.0, 1.0);
            skyViewFactor = Math.Clamp(skyViewFactor, 0.0, 1.0);
            shadowFactor = Math.Clamp(shadowFactor, 0.0, 1.0);

            // A negative ground irradiance is the signal to use global horizontal irradiance,
            // clamped at zero.
            if (groundIrradiance < 0.0)
            {
                groundIrradiance = Math.Max(0.0, ghi);
            }

            double sunAltCos = Math.Cos(Math.Max(sunAltitudeRad, 0.0));
            // Direct-beam projection factor for a standing body; a lower sun gives a larger cosine
            // and so more direct gain on the vertical body.
            double directFactor = 0.04 + 0.29 * sunAltCos + 0.02 * sunAltCos * sunAltCos;
            // A standing person sees half the hemisphere as sky at most; the rest is ground or
            // obstruction.
            double skyExposure = 0.5 * skyViewFactor;
            double groundExposure = 1.0 - skyExposure;
            double brightness =
                shadowFactor * Math.Max(0.0, dni) * directFactor +
                skyExposure * Math.Max(0.0, dhi) +
                groundExposure * surfaceAlbedo * groundIrradiance;
            double absorbedShortwave = PersonShortwaveAbsorptivity * brightness;

            double tAir = airTempC + 273.15;
            double tAir2 = tAir * tAir;
            double tAir4 = tAir2 * tAir2;
            double skyLongwave = StefanBoltzmann * tAir4;
            double skyLongwaveSky = SkyEmissivity(airTempC, relativeHumidity) * skyLongwave;
            double surfaceTempC = SurfaceTemperature(airTempC, skyViewFactor, groundIrradiance,
                surfaceAlbedo, evaporativeFraction, relativeHumidity, 1.0);
            double tGround = surfaceTempC + 273.15;
            double tGround2 = tGround * tGround;
            double tGround4 = tGround2 * tGround2;
            double surfaceLongwave = StefanBoltzmann * tGround4;
            double viewSplitLongwave = skyViewFactor * skyLongwaveSky + (1.0 - skyViewFactor) * skyLongwave;
            double surfaceTopLongwave = SurfaceEmissivity * surfaceLongwave +
                (1.0 - SurfaceEmissivity) * viewSplitLongwave;
            double receivedLongwave = PersonLongwaveEmissivity * (
                skyExposure * skyLongwaveSky + groundExposure * surfaceTopLongwave);

            double totalEnergy = absorbedShortwave + receivedLongwave;
            // Inverts εσT⁴ = absorbed energy; the sum is floored at zero so the fourth root never
            // receives a negative value.
            double tmrtK = Math.Pow(Math.Max(totalEnergy / (PersonLongwaveEmissivity * StefanBoltzmann), 0.0), 0.25);
            return tmrtK - 273.15;
        }

        // Adds one ray sample to the six face channels of a point, weighted by
        // the cosine between the ray and each face normal.
        public static void AccumulateDirectionSample(float[] factors, int pointIndex, float dx, float dy, float dz,
            int sampleKind, float albedo, float evaporativeFraction = 0f)
        {
            if (factors == null) return;
            // Out-of-range indices are ignored rather than thrown, so stray samples are dropped
            // silently.
            int basePoint = pointIndex * DirectionStride;
            if (basePoint < 0 || basePoint + DirectionStride > factors.Length) return;

            albedo = (float)Math.Clamp(albedo, 0.0, 1.0);
            evaporativeFraction = (float)Math.Clamp(evaporativeFraction, 0.0, 1.0);

            // Face order is up, down, +x, -x, +y, -y; the argument is the dot product with each
            // face normal, and AddFace ignores non-positive ones.
            AddFace(factors, basePoint, dz, sampleKind, albedo, evaporativeFraction);
            AddFace(factors, basePoint + DirectionChannelCount, -dz, sampleKind, albedo, evaporativeFraction);
            AddFace(factors, basePoint + 2 * DirectionChannelCount, dx, sampleKind, albedo, evaporativeFraction);
            AddFace(factors, basePoint + 3 * DirectionChannelCount, -dx, sampleKind, albedo, evaporativeFraction);
            AddFace(factors, basePoint + 4 * DirectionChannelCount, dy, sampleKind, albedo, evaporativeFraction);
            AddFace(factors, basePoint + 5 * DirectionChannelCount, -dy, sampleKind, albedo, evaporativeFraction);
        }

        // Divide every accumulated indicator channel by the total ray count.
        public static void NormalizeDirectionFactors(float[] factors, int pointCount, int rayCount)
        {
            // Normalization must run exactly once after all rays are accumulated; calling it again
            // would shrink the factors further.
            if (factors == null || rayCount <= 0 || pointCount <= 0) return;
            float inv = 1.0f / rayCount;
            // Only the first pointCount points are scaled, and never past the array's end.
            int n = Math.Min(factors.Length, pointCount * DirectionStride);
            for (int i = 0; i < n; i++) factors[i] *= inv;
        }

        public static double CalculateFromDirections(double airTempC, double dni, double dhi, double ghi,
            double sunAltitudeRad, double shadowFactor, double skyViewFactor, float[] factors, int pointIndex,
            double virtualGroundAlbedo, double evaporativeFraction = 0.0,
            double relativeHumidity = DefaultRelativeHumidity)
        {
            // Without usable factors this falls back to the simple isotropic model, using global
            // irradiance as ground irradiance.
            if (factors == null || pointIndex < 0)
            {
                return Calculate(airTempC, dni, dhi, ghi, sunAltitudeRad, shadowFactor, skyViewFactor,
                    ghi, virtualGroundAlbedo, evaporativeFraction, relativeHumidity);
            }

            int basePoint = pointIndex * DirectionStride;
            if (basePoint < 0 || basePoint + DirectionStride > factors.Length)
            {
                return Calculate(airTempC, dni, dhi, ghi, sunAltitudeRad, shadowFactor, skyViewFactor,
                    ghi, virtualGroundAlbedo, evaporativeFraction, relativeHumidity);
            }

            evaporativeFraction = Math.Clamp(evaporativeFraction, 0.0, 1.0);
            virtualGroundAlbedo = Math.Clamp(virtualGroundAlbedo, 0.0, 1.0);
            shadowFactor = Math.Clamp(shadowFactor, 0.0, 1.0);
            skyViewFactor = Math.Clamp(skyViewFactor, 0.0, 1.0);
            dhi = Math.Max(0.0, dhi);
            dni = Math.Max(0.0, dni);
            ghi = Math.Max(0.0, ghi);

            double sunAltSin = Math.Cos(Math.Max(sunAltitudeRad, 0.0));
            double directFactor = 0.04 + 0.29 * sunAltSin + 0.02 * sunAltSin * sunAltSin;
            double absorbedDirect = shadowFactor * dni * directFactor;

            double tAir = airTempC + 273.15;
            double tAir2 = tAir * tAir;
            double tAir4 = tAir2 * tAir2;
            double skyBlackbody = StefanBoltzmann * tAir4;
            double skyBlackbodyIntensity = SkyEmissivity(airTempC, relativeHumidity) * skyBlackbody;
            double skyIntensity = skyViewFactor * skyBlackbodyIntensity +
                (1.0 - skyViewFactor) * skyBlackbody;

            // Ray misses that reach the virtual ground see global irradiance by day and only
            // diffuse irradiance at night.
            double directSkyMeaning = sunAltitudeRad > 0.0 ? ghi : dhi;

            double sumShortwave = 0.0;
            double sumReceivedLongwave = 0.0;
            for (int face = 0; face < DirectionFaceCount; face++)
            {
                int faceOffset = basePoint + face * DirectionChannelCount;
                double skyFactor = Math.Max(0.0, (double)factors[faceOffset + ChanSkyCos]);
                double sunlitAlbedoFactor = Math.Max(0.0, (double)factors[faceOffset + ChanSunlitAlbCos]);
                double shadedAlbedoFactor = Math.Max(0.0, (double)factors[faceOffset + ChanShadedAlbCos]);
                double sunlitFactor = Math.Max(0.0, (double)factors[faceOffset + ChanSunlitCos]);
                double shadedFactor = Math.Max(0.0, (double)factors[faceOffset + ChanShadedCos]);
                double missGroundFactor = Math.Max(0.0, (double)factors[faceOffset + ChanMissGroundCos]);
                double hitEtFactor = Math.Max(0.0, (double)factors[faceOffset + ChanHitEtCos]);
                double nonSkyFactor = sunlitFactor + shadedFactor;
                // The factor 4 scales a cosine-weighted hemisphere sum from normalized ray counts
                // back to irradiance; it assumes rays are sampled over the full sphere.
                double shortwave = 4.0 * (dhi * skyFactor +
                    ghi * sunlitAlbedoFactor +
                    dhi * shadedAlbedoFactor +
                    directSkyMeaning * virtualGroundAlbedo * missGroundFactor);

                double surfaceAlbedo = 0.0;
                if (nonSkyFactor > 1e-12)
                {
                    // Dividing by the hit share gives the average albedo, irradiance and
                    // evaporation of hit surfaces; e.g. sunlit 0.2 and shaded 0.1 with albedo sums
                    // 0.06 gives albedo 0.2 and irradiance (0.2·GHI + 0.1·DHI)/0.3.
                    double hitAlbedo = Math.Clamp((sunlitAlbedoFactor + shadedAlbedoFactor) / nonSkyFactor, 0.0, 1.0);
                    double surfaceIrradiance = (sunlitFactor * ghi + shadedFactor * dhi) / nonSkyFactor;
                    double surfaceEvap = Math.Clamp(hitEtFactor / nonSkyFactor, 0.0, 1.0);
                    // This variable holds the exitance of hit surfaces, not an albedo, and is
                    // multiplied by the hit share below.
                    surfaceAlbedo = SurfaceLongwaveExitance(
                        SurfaceTemperature(airTempC, skyViewFactor, surfaceIrradiance,
                            hitAlbedo, surfaceEvap, relativeHumidity, 1.0), skyIntensity);
                }

                double groundDirectLongwave = 0.0;
                if (missGroundFactor > 1e-12)
                {
                    groundDirectLongwave = SurfaceLongwaveExitance(
                        SurfaceTemperature(airTempC, skyViewFactor, directSkyMeaning,
                            virtualGroundAlbedo, evaporativeFraction, relativeHumidity, 1.0), skyIntensity);
                }

                // Longwave reaching each face comes from the sky fraction at sky emissivity and
                // from hit or virtual-ground surfaces at their own exitance.
                double receivedLongwave = 4.0 * (
                    skyFactor * skyBlackbodyIntensity +
                    nonSkyFactor * surfaceAlbedo +
                    missGroundFactor * groundDirectLongwave);

                double weight = PersonDirectionWeights[face];
                sumShortwave += weight * shortwave;
                sumReceivedLongwave += weight * receivedLongwave;
            }

            // Direct beam is added once for the whole body, outside the per-face sum, so it is not
            // counted again by each face.
            double absorbedShortwave = PersonShortwaveAbsorptivity * (absorbedDirect + sumShortwave);
            double receivedLongwaveTotal = PersonLongwaveEmissivity * sumReceivedLongwave;

            double tmrtK = Math.Pow(Math.Max(
                (absorbedShortwave + receivedLongwaveTotal) / (PersonLongwaveEmissivity * StefanBoltzmann), 0.0), 0.25);
            return tmrtK - 273.15;
        }

        // Dew point from air temperature and relative humidity (Magnus form).
        public static double DewPointCelsius(double airTempC, double relativeHumidityPercent)
        {
            // Humidity is floored at 0.1% so the logarithm stays finite at zero humidity.
            double rh = Math.Clamp(relativeHumidityPercent, 0.1, 100.0);
            double es = Math.Log(rh / 100.0) + (17.625 * airTempC) / (243.04 + airTempC);
            return 243.04 * es / (17.625 - es);
        }

        public static double SkyEmissivity(double airTempC, double relativeHumidityPercent)
        {
            double dewPointK = DewPointCelsius(airTempC, relativeHumidityPercent) + 273.15;
            // The ratio is floored to keep the logarithm defined; example: dew point 273.15 K
            // gives emissivity 0.787.
            return 0.787 + 0.764 * Math.Log(Math.Max(dewPointK, 1.0) / 273.15);
        }

        /// <summary>
        /// Longwave exitance of an opaque surface: its own emission plus the
        /// portion of the incoming intensity it reflects.
        /// </summary>
        private static double SurfaceLongwaveExitance(double surfaceTempC, double incomingLongwave)
        {
            double tSurf = surfaceTempC + 273.15;
            double tSurf2 = tSurf * tSurf;
            double tSurf4 = tSurf2 * tSurf2;
            double surfaceLongwave = StefanBoltzmann * tSurf4;
            return SurfaceEmissivity * surfaceLongwave +
                (1.0 - SurfaceEmissivity) * incomingLongwave;
        }

        private static void AddFace(float[] factors, int faceOffset, float cosine, int sampleKind,
            float albedo, float evaporativeFraction)
        {
            // Only faces turned toward the ray receive it; back faces get nothing.
            if (cosine <= 0f) return;
            switch (sampleKind)
            {
                case SampleSky:
                    factors[faceOffset + ChanSkyCos] += cosine;
                    break;
                case SampleSunlit:
                    factors[faceOffset + ChanSunlitAlbCos] += albedo * cosine;
                    factors[faceOffset + ChanSunlitCos] += cosine;
                    factors[faceOffset + ChanHitEtCos] += evaporativeFraction * cosine;
                    break;
                case SampleShaded:
                    factors[faceOffset + ChanShadedAlbCos] += albedo * cosine;
                    factors[faceOffset + ChanShadedCos] += cosine;
                    factors[faceOffset + ChanHitEtCos] += evaporativeFraction * cosine;
                    break;
                // Any sample kind not listed, including SampleMissGround, counts as a ray that
                // reached the virtual ground.
                default:
                    factors[faceOffset + ChanMissGroundCos] += cosine;
                    break;
            }
        }

        // Global horizontal irradiance from its direct and diffuse parts; sunZ is the sine of the
        // sun altitude (the Z of the unit sun vector), so a sun at or below the horizon adds no
        // direct part.
        public static double GlobalHorizontalIrradiance(double dni, double dhi, double sunZ)
        {
            return Math.Max(0.0, dni) * Math.Max(0.0, sunZ) + Math.Max(0.0, dhi);
        }

        // Share of the sky hemisphere a surface faces, from the Z of its unit normal: 1 facing
        // up, 0.5 for a wall, 0 facing down.
        public static double SkyShare(double normalZ)
        {
            return (1.0 + Math.Clamp(normalZ, -1.0, 1.0)) * 0.5;
        }

        // Shortwave reaching a tilted surface: the direct beam times its projected sunlit share,
        // the diffuse sky over the visible sky the surface faces, and the surroundings' reflected
        // radiosity over the rest of its view.
        public static double SurfaceIrradiance(double dni, double dhi, double directShare,
            double skyShare, double skyViewFactor, double environmentRadiosity)
        {
            double skySeen = Math.Clamp(skyShare, 0.0, 1.0) * Math.Clamp(skyViewFactor, 0.0, 1.0);
            return Math.Max(0.0, dni) * Math.Clamp(directShare, 0.0, 1.0) +
                Math.Max(0.0, dhi) * skySeen +
                Math.Max(0.0, environmentRadiosity) * (1.0 - skySeen);
        }

        // Shortwave radiosity of what a point sees that is not sky: hit surfaces reflect global
        // irradiance where sunlit and diffuse where shaded, the virtual ground reflects global
        // irradiance by day (dni above zero) and diffuse otherwise. The person face weights
        // average the six faces. Without factors for the point, the open ground is assumed,
        // seen over the part of the view that is not sky.
        public static double EnvironmentRadiosity(float[] factors, int pointIndex, double dni, double dhi,
            double ghi, double skyViewFactor, double virtualGroundAlbedo)
        {
            virtualGroundAlbedo = Math.Clamp(virtualGroundAlbedo, 0.0, 1.0);
            dhi = Math.Max(0.0, dhi);
            ghi = Math.Max(0.0, ghi);
            double groundIrradiance = dni > 0.0 ? ghi : dhi;
            int basePoint = pointIndex * DirectionStride;
            if (factors == null || pointIndex < 0 || basePoint + DirectionStride > factors.Length)
                return (1.0 - Math.Clamp(skyViewFactor, 0.0, 1.0)) * virtualGroundAlbedo * groundIrradiance;

            double reflected = 0.0;
            double seen = 0.0;
            for (int face = 0; face < DirectionFaceCount; face++)
            {
                int faceOffset = basePoint + face * DirectionChannelCount;
                double weight = PersonDirectionWeights[face];
                double missGround = Math.Max(0.0, (double)factors[faceOffset + ChanMissGroundCos]);
                reflected += weight * (
                    Math.Max(0.0, (double)factors[faceOffset + ChanSunlitAlbCos]) * ghi +
                    Math.Max(0.0, (double)factors[faceOffset + ChanShadedAlbCos]) * dhi +
                    missGround * virtualGroundAlbedo * groundIrradiance);
                seen += weight * (
                    Math.Max(0.0, (double)factors[faceOffset + ChanSunlitCos]) +
                    Math.Max(0.0, (double)factors[faceOffset + ChanShadedCos]) +
                    missGround);
            }

            return seen > 1e-12 ? reflected / seen : 0.0;
        }
    }
}
