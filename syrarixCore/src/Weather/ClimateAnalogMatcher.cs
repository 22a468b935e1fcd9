using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using syrarix.Data;

namespace syrarix.Core.Weather;

/// <summary>
/// Matches a site's projected climate against the empirical monthly normals of real
/// cities (see <see cref="CityClimateRecord"/>). The best-matching city stands in
/// as the project location's analog.
/// </summary>
public sealed class ClimateAnalogMatcher
{
    /// <summary>
    /// Embedded resource read once by TryLoadEmbedded; a missing or unreadable resource yields
    /// null.
    /// </summary>
    private const string ResourceName = "syrarix.Core.Weather.Resources.CityClimateNormals.bin";
    private static readonly object LoadLock = new();
    private static ClimateAnalogMatcher? _embedded;
    /// <summary>
    /// Set only after the load attempt, so a failed load is not retried on later calls.
    /// </summary>
    private static bool _embeddedLoadAttempted;

    // Temperature is weighted more heavily than precipitation: a badly matched climate
    // shows most in growing-season warmth, while precipitation shape varies far more
    // between places that still read as "the same world" to an architect.
    private const double TemperatureWeight = 1.0;
    /// <summary>
    /// Weights apply to squared standardized deltas, so precipitation counts half as much as
    /// temperature in the mean.
    /// </summary>
    private const double PrecipitationWeight = 0.5;

    // If the closest match in the whole city dataset is still worse than this, the site's
    // projected climate has no commensurate human place on Earth.
    private const double NoAnalogThresholdSigma = 0.4;

    // When two cities are nearly equivalent in climate distance, prefer the larger one.
    // Cities within this margin of the best distance compete on population.
    private const double PopulationTieMargin = 1.10;
    /// <summary>
    /// Window = best × 1.10 + 0.02; e.g. best 0.30σ lets cities up to 0.35σ compete on population.
    /// </summary>
    private const double PopulationTieAbsolute = 0.02;
    /// <summary>
    /// Cities closer than this to the site are skipped, so the analog is never the site's own
    /// location.
    /// </summary>
    private const double MinAnalogDistanceKm = 150;

    private readonly CityClimateRecord[] _cities;
    private readonly double _tempSigma;
    private readonly double _precipSigma;

    public ClimateAnalogMatcher(IReadOnlyList<CityClimateRecord> cities)
    {
        _cities = cities.ToArray();
        (_tempSigma, _precipSigma) = ComputePooledSigmas(_cities);
    }

    public int CityCount => _cities.Length;

    public static ClimateAnalogMatcher? TryLoadEmbedded()
    {
        // Fast path without the lock once loading has been tried; the check is repeated inside the
        // lock so only one thread loads.
        if (_embeddedLoadAttempted) return _embedded;
        // Lock so the embedded resource is loaded only once.
        lock (LoadLock)
        {
            if (_embeddedLoadAttempted) return _embedded;
            using var stream = typeof(ClimateAnalogMatcher).Assembly.GetManifestResourceStream(ResourceName);
            if (stream != null)
            {
                try { _embedded = Load(stream); } catch (Exception) { _embedded = null; }
            }
            _embeddedLoadAttempted = true;
            return _embedded;
        }
    }

    /// <summary>
    /// Binary layout: 4-byte "JCAN" magic, int32 version 1, int32 city count, then per city name,
    /// country, int64 population, float lat/lon, 12 temperatures and 12 precipitation totals, all
    /// little-endian.
    /// </summary>
    public static ClimateAnalogMatcher Load(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var magic = reader.ReadBytes(4);
        if (magic.Length != 4 || magic[0] != 'J' || magic[1] != 'C' || magic[2] != 'A' || magic[3] != 'N')
            throw new InvalidDataException("Invalid city climate normals file: bad magic.");

        var version = reader.ReadInt32();
        if (version != 1) throw new InvalidDataException($"Unsupported city climate normals version {version}.");

        var cityCount = reader.ReadInt32();
        var cities = new CityClimateRecord[cityCount];
        for (var i = 0; i < cityCount; i++)
        {
            var name = ReadUtf8String(reader);
            var country = ReadUtf8String(reader);
            var population = reader.ReadInt64();
            // Coordinates are stored as float and widened to double on the record.
            var lat = reader.ReadSingle();
            var lon = reader.ReadSingle();
            var temps = new float[12];
            var precips = new float[12];
            for (var m = 0; m < 12; m++) temps[m] = reader.ReadSingle();
            for (var m = 0; m < 12; m++) precips[m] = reader.ReadSingle();

            cities[i] = new CityClimateRecord
            {
                Name = name,
                Country = country,
                Population = population,
                Latitude = lat,
                Longitude = lon,
                MonthlyTempC = temps,
                MonthlyPrecipMm = precips,
            };
        }
        return new ClimateAnalogMatcher(cities);
    }

    /// <summary>
    /// Builds 12 monthly vectors from daily data: mean temperature and summed precipitation;
    /// returns false if any calendar month has no days.
    /// </summary>
    private static bool TryBuildMonthlyVectors(
        DailyWeather[] days, out double[] monthlyTemp, out double[] monthlyPrecip)
    {
        monthlyTemp = new double[12];
        monthlyPrecip = new double[12]; // monthly *total* (sums from daily)
        var counts = new int[12];
        var yearCounts = new int[12];
        var seenMonths = new HashSet<int>();

        foreach (var day in days)
        {
            // AvgTemp is the daily mean; the monthly value is the mean of the daily means.
            var m = day.Date.Month - 1;
            monthlyTemp[m] += day.AvgTemp;
            // Precipitation is summed, then divided by the number of distinct years of that month,
            // so several years of days still give a single year's monthly total.
            monthlyPrecip[m] += day.Precipitation;
            counts[m]++;
            if (seenMonths.Add(day.Date.Year * 12 + m)) yearCounts[m]++;
        }

        for (var m = 0; m < 12; m++)
        {
            if (counts[m] == 0) return false;
            monthlyTemp[m] /= counts[m];
            monthlyPrecip[m] /= yearCounts[m];
        }
        return true;
    }

    /// <summary>
    /// One temperature sigma and one sigma of √precipitation pooled across all city-months, used to
    /// make the two deltas unitless.
    /// </summary>
    private static (double tempSigma, double precipSigma) ComputePooledSigmas(CityClimateRecord[] cities)
    {
        double tSum = 0, tSumSq = 0, pSum = 0, pSumSq = 0;
        long count = 0;

        foreach (var city in cities)
        {
            for (var m = 0; m < 12; m++)
            {
                var t = city.MonthlyTempC[m];
                // Square root compresses wet-month outliers; the distance uses the same transform
                // so sigma and deltas share units.
                var p = Math.Sqrt(city.MonthlyPrecipMm[m]);
                tSum += t; tSumSq += t * t;
                pSum += p; pSumSq += p * p;
                count++;
            }
        }

        // An empty city list falls back to unit sigmas to avoid dividing by zero.
        if (count == 0) return (1, 1);

        var tMean = tSum / count;
        var pMean = pSum / count;
        var tVariance = tSumSq / count - tMean * tMean;
        var pVariance = pSumSq / count - pMean * pMean;

        // Near-zero variance falls back to 1 for the same reason.
        return (
            tempSigma: tVariance > 1e-9 ? Math.Sqrt(tVariance) : 1,
            precipSigma: pVariance > 1e-9 ? Math.Sqrt(pVariance) : 1);
    }

    /// <summary>Returns the nearest analog city, or a no-analog result if none matches closely enough.</summary>
    public ClimateAnalogResult FindAnalog(
        double siteLatitude, double siteLongitude, DailyWeather[] projectedDays, string? excludeCityName = null) =>
        FindAnalog(siteLatitude, siteLongitude, projectedDays, out _, excludeCityName);

    /// <summary>
    /// Gets the nearest analog AND writes out the distance (σ) of that analog to
    /// the caller. <paramref name="bestDistanceSigma"/> is <see cref="double.MaxValue"/> when
    /// no city passes the MinAnalogDistanceKm gate inside this matcher.
    /// </summary>
    public ClimateAnalogResult FindAnalog(
        double siteLatitude, double siteLongitude, DailyWeather[] projectedDays,
        out double bestDistanceSigma, string? excludeCityName = null)
    {
        bestDistanceSigma = double.MaxValue;

        // A projection missing any month cannot be compared and is reported as no-analog.
        if (!TryBuildMonthlyVectors(projectedDays, out var siteTemps, out var sitePrecips))
            return new ClimateAnalogResult
            {
                CityName = "Projection data does not cover a full year.",
                NoAnalogExists = true,
            };

        var isNorth = siteLatitude >= 0;
        var overallBest = double.MaxValue;

        // Track every city's weighted distance so that, among cities close to the best,
        // the most populated one can be picked.
        var filteredDistance = new double[_cities.Length];
        for (var i = 0; i < _cities.Length; i++)
        {
            var city = _cities[i];
            // Excluded and too-close cities keep MaxValue so the tie-break window never admits
            // them.
            filteredDistance[i] = double.MaxValue;

            // Skip the excluded city (e.g. the site's own source city from clustering,
            // so a project in New York is never told it is New York).
            if (excludeCityName != null && string.Equals(city.Name, excludeCityName, StringComparison.OrdinalIgnoreCase))
                continue;

            // Any real city within 150 km is effectively "the place itself".
            if (HaversineKm(siteLatitude, siteLongitude, city.Latitude, city.Longitude) < MinAnalogDistanceKm)
                continue;

            var cityIsNorth = city.Latitude >= 0;
            // Cities in the other hemisphere are compared six months apart, so a southern July is
            // matched against a northern January.
            var seasonOffset = isNorth == cityIsNorth ? 0 : 6;

            var distanceSqSum = 0.0;
            for (var m = 0; m < 12; m++)
            {
                var cityMonth = (m + seasonOffset) % 12;
                var tempDelta = (siteTemps[m] - city.MonthlyTempC[cityMonth]) / _tempSigma;
                var precipDelta = (Math.Sqrt(sitePrecips[m]) - Math.Sqrt(city.MonthlyPrecipMm[cityMonth]))
                                  / _precipSigma;
                distanceSqSum += TemperatureWeight * tempDelta * tempDelta
                                 + PrecipitationWeight * precipDelta * precipDelta;
            }

            // Weighted RMS in sigma units; the divisor is 18 (12 × 1.0 + 12 × 0.5).
            var average = Math.Sqrt(distanceSqSum / (TemperatureWeight * 12 + PrecipitationWeight * 12));
            filteredDistance[i] = average;

            if (average < overallBest) overallBest = average;
        }

        bestDistanceSigma = overallBest;

        // Also covers the case where every city was skipped, since overallBest is then MaxValue.
        if (overallBest > NoAnalogThresholdSigma)
        {
            return new ClimateAnalogResult
            {
                CityName = "Projected conditions have no close match among present-day cities.",
                NoAnalogExists = true,
            };
        }

        // Tie-break: any candidate within threshold picks the most populated.
        var bestIndex = -1;
        var window = overallBest * PopulationTieMargin + PopulationTieAbsolute;
        for (var i = 0; i < _cities.Length; i++)
        {
            if (filteredDistance[i] > window) continue;
            // Reached only when overallBest is within threshold, so at least the best city is
            // inside the window and bestIndex is set.
            if (bestIndex < 0 || _cities[i].Population > _cities[bestIndex].Population)
                bestIndex = i;
        }

        var best = _cities[bestIndex];
        return new ClimateAnalogResult
        {
            CityName = best.Name,
            Latitude = best.Latitude,
            Longitude = best.Longitude,
            NoAnalogExists = false
        };
    }

    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = DegToRad(lat2 - lat1);
        var dLon = DegToRad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(DegToRad(lat1)) * Math.Cos(DegToRad(lat2)) *
                Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

        // 12742 km is twice the mean Earth radius; the Min guards Asin against rounding just above
        // 1.
        return 12742.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    private static double DegToRad(double degrees) => degrees * Math.PI / 180.0;

    private static string ReadUtf8String(BinaryReader reader)
    {
        // Strings are stored with a uint16 byte-length prefix, so names are at most 65535 UTF-8
        // bytes.
        var length = reader.ReadUInt16();
        var bytes = reader.ReadBytes(length);
        return Encoding.UTF8.GetString(bytes);
    }
}
