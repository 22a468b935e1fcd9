/*
 * Turns air temperature, wind speed, mean radiant temperature and relative humidity into a single
 * UTCI value in °C. Calculate is the only entry point: it clamps the wind speed, derives water
 * vapour pressure from air temperature and humidity through SaturatedVaporPressureHpa, and
 * converts mean radiant temperature into its difference from air temperature. It then hands the
 * four resulting values to UtciPolynomial, whose result is air temperature plus a sixth-order
 * polynomial offset in those variables. The class keeps no state and every array is local, so
 * calls are independent of one another.
 */
namespace syrarix.Core.Weather
{
    /// <summary>
    /// Computes the Universal Thermal Climate Index (UTCI) for outdoor thermal comfort.
    /// </summary>
    public static class UtciCalculator
    {
        /// <summary>
        /// Calculate UTCI from air temperature, wind speed, mean radiant temperature, and relative humidity.
        /// </summary>
        /// <param name="ta">Air temperature (°C)</param>
        /// <param name="vel">Wind speed at 10m height (m/s)</param>
        /// <param name="tmrt">Mean radiant temperature (°C)</param>
        /// <param name="rh">Relative humidity (%)</param>
        /// <returns>UTCI value in °C</returns>
        public static double Calculate(double ta, double vel, double tmrt, double rh)
        {
            // Only wind speed is bounded: a calm 0.2 m/s is evaluated as 0.5 and a 25 m/s gale as
            // 17, so the wind terms of the polynomial never see values outside 0.5–17. Air
            // temperature, radiant temperature and humidity pass through unclamped and are
            // evaluated wherever they fall.
            vel = Math.Clamp(vel, 0.5, 17.0);
            // Saturation pressure depends only on air temperature; humidity scales it on the next
            // line.
            double es = SaturatedVaporPressureHpa(ta);
            // Percent humidity becomes a fraction and hPa becomes kPa, so the polynomial receives
            // partial vapour pressure in kPa. For example, an es of 23.4 hPa at rh = 50 gives 23.4
            // × 0.5 / 10 = 1.17. An rh above 100 is not capped and yields a pressure above
            // saturation.
            double pa = es * (rh / 100.0) / 10.0;
            // The polynomial works on the radiant excess over air temperature rather than on tmrt
            // itself: tmrt = 30 with ta = 20 gives 10, and a site where tmrt equals ta gives 0,
            // which removes every d_tr term.
            double d_tmrt = tmrt - ta;
            // Argument order differs from Calculate's parameters: the temperature difference comes
            // before wind speed, matching UtciPolynomial's signature.
            return UtciPolynomial(ta, d_tmrt, vel, pa);
        }

        /// <summary>
        /// Returns saturation vapour pressure in hPa for a temperature in °C, as the exponential of
        /// a logarithmic term plus a sum of powers of absolute temperature.
        /// </summary>
        private static double SaturatedVaporPressureHpa(double db_temp)
        {
            // Entry i multiplies tk raised to the power i − 2.
            double[] g = { -2836.5744, -6028.076559, 19.54263612, -0.02737830188, 1.6261698e-05, 7.0229056e-10, -1.8680009e-13 };
            // Celsius to kelvin; every term below works on absolute temperature.
            double tk = db_temp + 273.15;
            // The logarithmic term starts the exponent sum that the loop then extends.
            double es = 2.7150305 * Math.Log(tk);
            // Seven entries give exponents −2 through 4: g[0] multiplies 1/tk², g[2] is a constant
            // term because tk⁰ = 1, and g[6] multiplies tk⁴.
            for (int i = 0; i < g.Length; i++)
                es += (g[i] * Math.Pow(tk, i - 2));
            // Exponentiating the accumulated sum always gives a positive pressure, so pa in
            // Calculate is non-negative whenever rh is non-negative.
            es = Math.Exp(es) * 0.01; // Pa → hPa
            return es;
        }

        /// <summary>
        /// Evaluates UTCI as ta plus a fixed polynomial in ta, d_tr, vel and pa_pr; every term has
        /// combined degree at most six, for example ta⁵·vel or d_tr⁴·pa_pr². The caller must pass
        /// d_tr as tmrt − ta and pa_pr in kPa; passing tmrt itself or hPa produces a different
        /// number with no error.
        /// </summary>
        private static double UtciPolynomial(double ta, double d_tr, double vel, double pa_pr)
        {
            // Precompute powers
            double ta2 = Math.Pow(ta, 2), ta3 = Math.Pow(ta, 3), ta4 = Math.Pow(ta, 4), ta5 = Math.Pow(ta, 5), ta6 = Math.Pow(ta, 6);
            // Powers are computed once and reused across the many terms below; sixth is the
            // highest any single variable reaches (ta6, va6, dtr6, pa6).
            double va2 = Math.Pow(vel, 2), va3 = Math.Pow(vel, 3), va4 = Math.Pow(vel, 4), va5 = Math.Pow(vel, 5), va6 = Math.Pow(vel, 6);
            // d_tr is negative when radiant temperature is below air temperature, so its odd
            // powers change sign and the odd-degree terms pull the index the other way.
            double dtr2 = Math.Pow(d_tr, 2), dtr3 = Math.Pow(d_tr, 3), dtr4 = Math.Pow(d_tr, 4), dtr5 = Math.Pow(d_tr, 5), dtr6 = Math.Pow(d_tr, 6);
            double pa2 = Math.Pow(pa_pr, 2), pa3 = Math.Pow(pa_pr, 3), pa4 = Math.Pow(pa_pr, 4), pa5 = Math.Pow(pa_pr, 5), pa6 = Math.Pow(pa_pr, 6);

            // The leading ta makes the polynomial an offset added to air temperature: with d_tr
            // and pa_pr both 0, only terms in ta and vel remain. Terms are grouped by ascending
            // power of pa_pr, then d_tr, then vel, then ta; reordering them changes the value only
            // by floating-point rounding.
            return ta
                + 0.607562052 +
                -0.0227712343 * ta +
                8.06470249E-4 * ta2 +
                -1.54271372E-4 * ta3 +
                -3.24651735E-6 * ta4 +
                7.32602852E-8 * ta5 +
                1.35959073E-9 * ta6 +
                -2.2583652 * vel +
                0.0880326035 * ta * vel +
                0.00216844454 * ta2 * vel +
                -1.53347087E-5 * ta3 * vel +
                -5.72983704E-7 * ta4 * vel +
                -2.55090145E-9 * ta5 * vel +
                -0.751269505 * va2 +
                -0.00408350271 * ta * va2 +
                -5.21670675E-5 * ta2 * va2 +
                1.94544667E-6 * ta3 * va2 +
                1.14099531E-8 * ta4 * va2 +
                0.158137256 * va3 +
                -6.57263143E-5 * ta * va3 +
                2.22697524E-7 * ta2 * va3 +
                -4.16117031E-8 * ta3 * va3 +
                -0.0127762753 * va4 +
                9.66891875E-6 * ta * va4 +
                2.52785852E-9 * ta2 * va4 +
                4.56306672E-4 * va5 +
                -1.74202546E-7 * ta * va5 +
                -5.91491269E-6 * va6 +
                0.398374029 * d_tr +
                1.83945314E-4 * ta * d_tr +
                -1.73754510E-4 * ta2 * d_tr +
                -7.60781159E-7 * ta3 * d_tr +
                3.77830287E-8 * ta4 * d_tr +
                5.43079673E-10 * ta5 * d_tr +
                -0.0200518269 * vel * d_tr +
                8.92859837E-4 * ta * vel * d_tr +
                3.45433048E-6 * ta2 * vel * d_tr +
                -3.77925774E-7 * ta3 * vel * d_tr +
                -1.69699377E-9 * ta4 * vel * d_tr +
                1.69992415E-4 * va2 * d_tr +
                -4.99204314E-5 * ta * va2 * d_tr +
                2.47417178E-7 * ta2 * va2 * d_tr +
                1.07596466E-8 * ta3 * va2 * d_tr +
                8.49242932E-5 * va3 * d_tr +
                1.35191328E-6 * ta * va3 * d_tr +
                -6.21531254E-9 * ta2 * va3 * d_tr +
                -4.99410301E-6 * va4 * d_tr +
                -1.89489258E-8 * ta * va4 * d_tr +
                8.15300114E-8 * va5 * d_tr +
                7.55043090E-4 * dtr2 +
                -5.65095215E-5 * ta * dtr2 +
                -4.52166564E-7 * ta2 * dtr2 +
                2.46688878E-8 * ta3 * dtr2 +
                2.42674348E-10 * ta4 * dtr2 +
                1.54547250E-4 * vel * dtr2 +
                5.24110970E-6 * ta * vel * dtr2 +
                -8.75874982E-8 * ta2 * vel * dtr2 +
                -1.50743064E-9 * ta3 * vel * dtr2 +
                -1.56236307E-5 * va2 * dtr2 +
                -1.33895614E-7 * ta * va2 * dtr2 +
                2.49709824E-9 * ta2 * va2 * dtr2 +
                6.51711721E-7 * va3 * dtr2 +
                1.94960053E-9 * ta * va3 * dtr2 +
                -1.00361113E-8 * va4 * dtr2 +
                -1.21206673E-5 * dtr3 +
                -2.18203660E-7 * ta * dtr3 +
                7.51269482E-9 * ta2 * dtr3 +
                9.79063848E-11 * ta3 * dtr3 +
                1.25006734E-6 * vel * dtr3 +
                -1.81584736E-9 * ta * vel * dtr3 +
                -3.52197671E-10 * ta2 * vel * dtr3 +
                -3.36514630E-8 * va2 * dtr3 +
                1.35908359E-10 * ta * va2 * dtr3 +
                4.17032620E-10 * va3 * dtr3 +
                -1.30369025E-9 * dtr4 +
                4.13908461E-10 * ta * dtr4 +
                9.22652254E-12 * ta2 * dtr4 +
                -5.08220384E-9 * vel * dtr4 +
                -2.24730961E-11 * ta * vel * dtr4 +
                1.17139133E-10 * va2 * dtr4 +
                6.62154879E-10 * dtr5 +
                4.03863260E-13 * ta * dtr5 +
                1.95087203E-12 * vel * dtr5 +
                -4.73602469E-12 * dtr6 +
                5.12733497 * pa_pr +
                -0.312788561 * ta * pa_pr +
                -0.0196701861 * ta2 * pa_pr +
                9.99690870E-4 * ta3 * pa_pr +
                9.51738512E-6 * ta4 * pa_pr +
                -4.66426341E-7 * ta5 * pa_pr +
                0.548050612 * vel * pa_pr +
                -0.00330552823 * ta * vel * pa_pr +
                -0.00164119440 * ta2 * vel * pa_pr +
                -5.16670694E-6 * ta3 * vel * pa_pr +
                9.52692432E-7 * ta4 * vel * pa_pr +
                -0.0429223622 * va2 * pa_pr +
                0.00500845667 * ta * va2 * pa_pr +
                1.00601257E-6 * ta2 * va2 * pa_pr +
                -1.81748644E-6 * ta3 * va2 * pa_pr +
                -0.00125813502 * va3 * pa_pr +
                -1.79330391E-4 * ta * va3 * pa_pr +
                2.34994441E-6 * ta2 * va3 * pa_pr +
                1.29735808E-4 * va4 * pa_pr +
                1.29064870E-6 * ta * va4 * pa_pr +
                -2.28558686E-6 * va5 * pa_pr +
                -0.0369476348 * d_tr * pa_pr +
                0.00162325322 * ta * d_tr * pa_pr +
                -3.14279680E-5 * ta2 * d_tr * pa_pr +
                2.59835559E-6 * ta3 * d_tr * pa_pr +
                -4.77136523E-8 * ta4 * d_tr * pa_pr +
                0.00864203390 * vel * d_tr * pa_pr +
                -6.87405181E-4 * ta * vel * d_tr * pa_pr +
                -9.13863872E-6 * ta2 * vel * d_tr * pa_pr +
                5.15916806E-7 * ta3 * vel * d_tr * pa_pr +
                -3.59217476E-5 * va2 * d_tr * pa_pr +
                3.28696511E-5 * ta * va2 * d_tr * pa_pr +
                -7.10542454E-7 * ta2 * va2 * d_tr * pa_pr +
                -1.24382300E-5 * va3 * d_tr * pa_pr +
                -7.38584400E-9 * ta * va3 * d_tr * pa_pr +
                2.20609296E-7 * va4 * d_tr * pa_pr +
                -7.32469180E-4 * dtr2 * pa_pr +
                -1.87381964E-5 * ta * dtr2 * pa_pr +
                4.80925239E-6 * ta2 * dtr2 * pa_pr +
                -8.75492040E-8 * ta3 * dtr2 * pa_pr +
                2.77862930E-5 * vel * dtr2 * pa_pr +
                -5.06004592E-6 * ta * vel * dtr2 * pa_pr +
                1.14325367E-7 * ta2 * vel * dtr2 * pa_pr +
                2.53016723E-6 * va2 * dtr2 * pa_pr +
                -1.72857035E-8 * ta * va2 * dtr2 * pa_pr +
                -3.95079398E-8 * va3 * dtr2 * pa_pr +
                -3.59413173E-7 * dtr3 * pa_pr +
                7.04388046E-7 * ta * dtr3 * pa_pr +
                -1.89309167E-8 * ta2 * dtr3 * pa_pr +
                -4.79768731E-7 * vel * dtr3 * pa_pr +
                7.96079978E-9 * ta * vel * dtr3 * pa_pr +
                1.62897058E-9 * va2 * dtr3 * pa_pr +
                3.94367674E-8 * dtr4 * pa_pr +
                -1.18566247E-9 * ta * dtr4 * pa_pr +
                3.34678041E-10 * vel * dtr4 * pa_pr +
                -1.15606447E-10 * dtr5 * pa_pr +
                -2.80626406 * pa2 +
                0.548712484 * ta * pa2 +
                -0.00399428410 * ta2 * pa2 +
                -9.54009191E-4 * ta3 * pa2 +
                1.93090978E-5 * ta4 * pa2 +
                -0.308806365 * vel * pa2 +
                0.0116952364 * ta * vel * pa2 +
                4.95271903E-4 * ta2 * vel * pa2 +
                -1.90710882E-5 * ta3 * vel * pa2 +
                0.00210787756 * va2 * pa2 +
                -6.98445738E-4 * ta * va2 * pa2 +
                2.30109073E-5 * ta2 * va2 * pa2 +
                4.17856590E-4 * va3 * pa2 +
                -1.27043871E-5 * ta * va3 * pa2 +
                -3.04620472E-6 * va4 * pa2 +
                0.0514507424 * d_tr * pa2 +
                -0.00432510997 * ta * d_tr * pa2 +
                8.99281156E-5 * ta2 * d_tr * pa2 +
                -7.14663943E-7 * ta3 * d_tr * pa2 +
                -2.66016305E-4 * vel * d_tr * pa2 +
                2.63789586E-4 * ta * vel * d_tr * pa2 +
                -7.01199003E-6 * ta2 * vel * d_tr * pa2 +
                -1.06823306E-4 * va2 * d_tr * pa2 +
                3.61341136E-6 * ta * va2 * d_tr * pa2 +
                2.29748967E-7 * va3 * d_tr * pa2 +
                3.04788893E-4 * dtr2 * pa2 +
                -6.42070836E-5 * ta * dtr2 * pa2 +
                1.16257971E-6 * ta2 * dtr2 * pa2 +
                7.68023384E-6 * vel * dtr2 * pa2 +
                -5.47446896E-7 * ta * vel * dtr2 * pa2 +
                -3.59937910E-8 * va2 * dtr2 * pa2 +
                -4.36497725E-6 * dtr3 * pa2 +
                1.68737969E-7 * ta * dtr3 * pa2 +
                2.67489271E-8 * vel * dtr3 * pa2 +
                3.23926897E-9 * dtr4 * pa2 +
                -0.0353874123 * pa3 +
                -0.221201190 * ta * pa3 +
                0.0155126038 * ta2 * pa3 +
                -2.63917279E-4 * ta3 * pa3 +
                0.0453433455 * vel * pa3 +
                -0.00432943862 * ta * vel * pa3 +
                1.45389826E-4 * ta2 * vel * pa3 +
                2.17508610E-4 * va2 * pa3 +
                -6.66724702E-5 * ta * va2 * pa3 +
                3.33217140E-5 * va3 * pa3 +
                -0.00226921615 * d_tr * pa3 +
                3.80261982E-4 * ta * d_tr * pa3 +
                -5.45314314E-9 * ta2 * d_tr * pa3 +
                -7.96355448E-4 * vel * d_tr * pa3 +
                2.53458034E-5 * ta * vel * d_tr * pa3 +
                -6.31223658E-6 * va2 * d_tr * pa3 +
                3.02122035E-4 * dtr2 * pa3 +
                -4.77403547E-6 * ta * dtr2 * pa3 +
                1.73825715E-6 * vel * dtr2 * pa3 +
                -4.09087898E-7 * dtr3 * pa3 +
                0.614155345 * pa4 +
                -0.0616755931 * ta * pa4 +
                0.00133374846 * ta2 * pa4 +
                0.00355375387 * vel * pa4 +
                -5.13027851E-4 * ta * vel * pa4 +
                1.02449757E-4 * va2 * pa4 +
                -0.00148526421 * d_tr * pa4 +
                -4.11469183E-5 * ta * d_tr * pa4 +
                -6.80434415E-6 * vel * d_tr * pa4 +
                -9.77675906E-6 * dtr2 * pa4 +
                0.0882773108 * pa5 +
                -0.00301859306 * ta * pa5 +
                0.00104452989 * vel * pa5 +
                2.47090539E-4 * d_tr * pa5 +
                0.00148348065 * pa6;
        }
    }
}
