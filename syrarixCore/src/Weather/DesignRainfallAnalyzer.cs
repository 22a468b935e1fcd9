/*
 * Turns an hourly precipitation series into a table of design rainfall depths per duration and
 * return period, and can rescale such a table for a warmer climate. FromHourly cleans and sorts
 * the series, counts complete years, fits a Gumbel distribution to yearly maxima of rolling sums
 * for each observed duration, then fills the display grid, deriving the 30-minute row from the
 * 60-minute fit. LoadOrCompute puts a JSON cache file in the ERA5 directory around that, and
 * TryFromWeatherCache finds the directory by snapped coordinates. ForSettings applies a
 * year-interpolated temperature delta to a stored baseline.
 */
using System.Globalization;
using System.Text.Json;
using syrarix.Data;
using syrarix.Data.Interfaces;

namespace syrarix.Core.Weather;

/// <summary>
/// Derives station-specific design rainfall tables from the cached ERA5
/// hourly precipitation already used to build TMY weather files.
///
/// ERA5's minimum publication cadence is hourly. The public "30 minutes"
/// row therefore represents the peak half hour inside a single hour
/// (Bell nested-storm ratio), not independently observed half-hour ERA5
/// data. Multi-hour totals are fitted from observed hourly annual maxima;
/// they are never rescaled by a fixed factor. Return periods longer than
/// the sample are omitted rather than extrapolated.
/// </summary>
public static class DesignRainfallAnalyzer
{
	/// <summary>
	/// All are whole hours because AnnualMaxima works in hourly samples, and every display duration
	/// except 30 must appear here, since FromHourly looks each one up in the fitted dictionary.
	/// </summary>
	public static readonly int[] ObservedDurationsMinutes = { 60, 120, 180, 360, 720, 1440, 2880, 4320 };
	public static readonly int[] DisplayDurationsMinutes = { 30, 60, 120, 180, 360, 720, 1440, 2880, 4320 };
	public static readonly int[] ReturnPeriodsYears = { 2, 5, 10, 20 };

	public const int SubHourlyDurationMinutes = 30;
	public const int MinimumSampleYears = 10;
	public const double ClausiusClapeyronPercentPerKelvin = 7d;
	public const int CacheSchemaVersion = 2;
	public const double BellCoefficient = 0.54;
	public const double BellOffset = 0.5;
	private const double EulerMascheroni = 0.57721566490153286060;
	/// <summary>
	/// Serves both as the minimum series length and as the sample count a calendar year needs to be
	/// counted; a full year has 8760 or 8784 hours, so some gaps are tolerated.
	/// </summary>
	private const double HoursPerValidYear = 8000.0;
	private const string CacheFileName = "design-rainfall-v2.json";

	/// <summary>
	/// Bell (1969) nested-storm ratio for durations shorter than the observed
	/// hourly grain. ERA5 publishes hourly precipitation, so the ratio
	/// estimates the peak part of one observed hour from the empirical
	/// relation 0.54 * d^0.25 - 0.5.
	/// </summary>
	public static double NestedStormRatio(int durationMinutes)
	{
		if (durationMinutes <= 0 || durationMinutes >= SubHourlyDurationMinutes * 2)
			return 1.0;
		// For 30 minutes: 30^0.25 ≈ 2.340, times 0.54 ≈ 1.264, minus 0.5 gives about 0.764. For 5
		// minutes the formula gives about 0.31, which the clamp lifts to 0.35.
		return Math.Clamp(BellCoefficient * Math.Pow(durationMinutes, 0.25) - BellOffset, 0.35, 1.0);
	}

	public static DesignRainfallTable FromHourly(IReadOnlyList<(DateTime Time, double PrecipitationMm)> hourly)
	{
		if (hourly is null || hourly.Count < HoursPerValidYear)
			return null;
		// Default timestamps are dropped and the rest sorted because AnnualMaxima groups
		// consecutive samples with the same year and assumes time order.
		var series = hourly
			.Where(sample => sample.Time != default)
			.OrderBy(sample => sample.Time)
			.ToArray();
		if (series.Length < HoursPerValidYear)
			return null;
		var times = new DateTime[series.Length];
		var precipitation = new double[series.Length];
		for (int index = 0; index < series.Length; index++)
		{
			times[index] = series[index].Time;
			double value = series[index].PrecipitationMm;
			// Negative, NaN and infinite values become zero so rolling sums stay finite and
			// non-negative.
			precipitation[index] = double.IsFinite(value) && value > 0 ? value : 0.0;
		}

		int sampleYears = CountValidYears(times, precipitation);
		// Return periods longer than the sample are dropped; with 12 valid years, 2, 5 and 10
		// remain and 20 is omitted.
		var periods = ReturnPeriodsYears.Where(period => period <= sampleYears).ToArray();
		if (periods.Length == 0)
			return null;

		// Returns null when any observed duration has fewer than MinimumSampleYears usable years,
		// so a table needs at least ten complete years even if shorter return periods fit.
		var observed = FitObservedDurations(times, precipitation, periods);
		if (observed is null)
			return null;
		var durations = DisplayDurationsMinutes;
		var estimated = new bool[durations.Length];
		// Stored row by duration: with 4 periods, the 120-minute row (index 2) starts at slot 8.
		var values = new double[durations.Length * periods.Length];
		var maxima = new double[durations.Length];
		double subHourlyRatio = NestedStormRatio(SubHourlyDurationMinutes);

		for (int durationIndex = 0; durationIndex < durations.Length; durationIndex++)
		{
			int duration = durations[durationIndex];
			// The 30-minute row reuses the 60-minute fit and maximum scaled by the Bell ratio and
			// is flagged as estimated; all other rows are unscaled fits.
			var source = duration == SubHourlyDurationMinutes ? observed[60] : observed[duration];
			double multiplier = duration == SubHourlyDurationMinutes ? subHourlyRatio : 1.0;
			estimated[durationIndex] = duration == SubHourlyDurationMinutes;
			maxima[durationIndex] = source.Maximum * multiplier;
			for (int periodIndex = 0; periodIndex < periods.Length; periodIndex++)
				values[durationIndex * periods.Length + periodIndex] = source.Values[periodIndex] * multiplier;
		}

		return new DesignRainfallTable
		{
			SchemaVersion = CacheSchemaVersion,
			SourceStartYear = times[0].Year,
			SourceEndYear = times[^1].Year,
			SampleYears = sampleYears,
			Source = "ERA5-Land",
			DurationsMinutes = durations.ToArray(),
			DurationEstimated = estimated,
			ReturnPeriodsYears = periods.ToArray(),
			DepthsMm = values,
			ObservedMaximaMm = maxima
		};
	}

	public static DesignRainfallTable ScaleByTemperatureDelta(
		DesignRainfallTable baseline,
		double deltaTempC,
		double percentPerKelvin = ClausiusClapeyronPercentPerKelvin)
	{
		ArgumentNullException.ThrowIfNull(baseline);
		if (baseline.IsEmpty)
			return baseline;
		// Compounds the percentage per kelvin: at 7 % and +2 K the factor is 1.07² ≈ 1.145; a
		// negative delta shrinks depths.
		double factor = Math.Pow(1.0 + percentPerKelvin / 100.0, deltaTempC);
		if (!double.IsFinite(factor) || factor <= 0)
			factor = 1.0;
		// Works on a copy so the caller's baseline arrays keep their values.
		var result = Clone(baseline);
		for (int index = 0; index < result.DepthsMm.Length; index++)
			result.DepthsMm[index] *= factor;
		for (int index = 0; index < result.ObservedMaximaMm.Length; index++)
			result.ObservedMaximaMm[index] *= factor;
		return result;
	}

	public static double InterpolateMeanTemperatureDelta(
		int year,
		IReadOnlyList<double> deltas2050,
		IReadOnlyList<double> deltas2075)
	{
		// Zero at 2025, a linear ramp to the 2050 mean, then on to the 2075 mean; for 2040 with a
		// 2050 mean of 1.5 K this gives 1.5 × 15/25 = 0.9 K.
		year = Math.Clamp(year, 2025, 2075);
		double lower = MeanDelta(deltas2050);
		double upper = MeanDelta(deltas2075);
		if (year <= 2025)
			return 0.0;
		if (year <= 2050)
			return lower * ((year - 2025) / 25.0);
		if (year >= 2075)
			return upper;
		return lower + (upper - lower) * ((year - 2050) / 25.0);
	}

	public static DesignRainfallTable ForSettings(IGlobalSettings globalSettings)
	{
		var baseline = globalSettings?.DesignRainfallBaseline;
		if (baseline is null || baseline.IsEmpty)
			return null;
		// A missing projection year counts as 2025, which gives zero delta and a factor of 1.
		int year = Math.Clamp((int)Math.Round(globalSettings.ProjectionYear?.CurrentValue ?? 2025), 2025, 2075);
		double delta = InterpolateMeanTemperatureDelta(year, globalSettings.ProjectionDeltas2050Temp, globalSettings.ProjectionDeltas2075Temp);
		return ScaleByTemperatureDelta(baseline, delta);
	}

	public static DesignRainfallTable LoadOrCompute(string era5Directory, int timeZoneOffset)
	{
		if (string.IsNullOrWhiteSpace(era5Directory) || !Directory.Exists(era5Directory))
			return null;
		string cachePath = Path.Combine(era5Directory, CacheFileName);
		if (File.Exists(cachePath))
		{
			try
			{
				var cached = JsonSerializer.Deserialize<DesignRainfallTable>(File.ReadAllText(cachePath));
				// A cache is used only if its schema matches, it is not empty and it covers at
				// least ten years; anything else is recomputed and overwritten.
				if (cached is not null && cached.SchemaVersion == CacheSchemaVersion && !cached.IsEmpty && cached.SampleYears >= MinimumSampleYears)
					return cached;
			}
			catch (Exception)
			{
				// A stale cache may be regenerated. The weather file remains authoritative.
			}
		}

		var result = FromEra5Directory(era5Directory, timeZoneOffset);
		if (result is null)
			return null;
		try
		{
			File.WriteAllText(cachePath, JsonSerializer.Serialize(result));
		}
		catch (Exception)
		{
			// Keep the newly computed table; cache persistence is an optimisation.
		}
		return result;
	}

	public static DesignRainfallTable FromEra5Directory(string era5Directory, int timeZoneOffset)
	{
		var processor = new TmyProcessor();
		var hourly = processor.LoadHourlyPrecipitationMm(era5Directory, timeZoneOffset);
		return FromHourly(hourly);
	}

	public static DesignRainfallTable TryFromWeatherCache(string weatherCacheRoot, double latitude, double longitude, int timeZoneOffset)
	{
		if (string.IsNullOrWhiteSpace(weatherCacheRoot) || !Directory.Exists(weatherCacheRoot))
			return null;
		double snappedLat = SnapToEra5Grid(latitude);
		double snappedLon = SnapToEra5Grid(longitude);
		// Invariant culture keeps a dot as separator; latitude 47.26 and longitude 8.34 snap to
		// 47.3 and 8.3 and give the suffix "_47.30_8.30".
		string needle = string.Create(CultureInfo.InvariantCulture, $"_{snappedLat:F2}_{snappedLon:F2}");
		foreach (var directory in Directory.EnumerateDirectories(weatherCacheRoot, "ERA5_Land_*"))
		{
			if (!directory.EndsWith(needle, StringComparison.OrdinalIgnoreCase))
				continue;
			// The first matching directory that yields a table wins; matches returning null are
			// skipped.
			var table = LoadOrCompute(directory, timeZoneOffset);
			if (table is not null)
				return table;
		}
		return null;
	}

	public static double GumbelQuantile(IReadOnlyList<double> annualMaximaMm, double returnPeriodYears)
	{
		if (annualMaximaMm is null || annualMaximaMm.Count == 0)
			return 0.0;
		// Return periods of one year or less give the largest observed maximum instead of a fit.
		if (returnPeriodYears <= 1.0)
			return annualMaximaMm.Max();
		double mean = 0.0;
		for (int index = 0; index < annualMaximaMm.Count; index++)
			mean += annualMaximaMm[index];
		mean /= annualMaximaMm.Count;
		// A single value, or values with no spread, cannot define a Gumbel scale, so the mean is
		// returned.
		if (annualMaximaMm.Count == 1)
			return mean;
		double variance = 0.0;
		for (int index = 0; index < annualMaximaMm.Count; index++)
		{
			double delta = annualMaximaMm[index] - mean;
			variance += delta * delta;
		}
		// Sample variance with n − 1 in the divisor.
		variance /= annualMaximaMm.Count - 1;
		double standardDeviation = Math.Sqrt(Math.Max(variance, 0.0));
		if (standardDeviation < 1e-9)
			return mean;
		// Method-of-moments fit: mean 40 and deviation 10 give beta ≈ 7.80 and location ≈ 35.50;
		// for T = 2, −ln(−ln 0.5) ≈ 0.367, so the quantile is about 38.36 mm.
		double beta = standardDeviation * Math.Sqrt(6.0) / Math.PI;
		double location = mean - EulerMascheroni * beta;
		double probability = 1.0 - 1.0 / returnPeriodYears;
		probability = Math.Clamp(probability, 1e-12, 1 - 1e-12);
		return location - beta * Math.Log(-Math.Log(probability));
	}

	private static Dictionary<int, (double[] Values, double Maximum)> FitObservedDurations(DateTime[] times, double[] mm, int[] periods)
	{
		var result = new Dictionary<int, (double[] Values, double Maximum)>();
		foreach (int duration in ObservedDurationsMinutes)
		{
			int durationHours = duration / 60;
			var maxima = AnnualMaxima(times, mm, durationHours);
			if (maxima.Count < MinimumSampleYears)
				return null;
			var values = new double[periods.Length];
			for (int index = 0; index < periods.Length; index++)
				values[index] = Math.Max(0.0, GumbelQuantile(maxima, periods[index]));
			result[duration] = (values, maxima.Max());
		}
		return result;
	}

	private static List<double> AnnualMaxima(DateTime[] times, double[] mm, int durationHours)
	{
		var result = new List<double>();
		int start = 0;
		while (start < times.Length)
		{
			int year = times[start].Year;
			int end = start + 1;
			while (end < times.Length && times[end].Year == year)
				end++;
			int length = end - start;
			// Years with fewer than HoursPerValidYear samples, such as partial first or last
			// years, add no maximum.
			if (length >= HoursPerValidYear && length >= durationHours)
			{
				double best = 0.0;
				double rolling = 0.0;
				for (int offset = 0; offset < length; offset++)
				{
					// The window counts samples, not clock hours, and never spans two years; with
					// three hours the first comparison happens at offset 2, and from offset 3 the
					// oldest sample leaves.
					rolling += mm[start + offset];
					if (offset >= durationHours)
						rolling -= mm[start + offset - durationHours];
					if (offset >= durationHours - 1)
						best = Math.Max(best, rolling);
				}
				result.Add(best);
			}
			start = end;
		}
		return result;
	}

	/// <summary>
	/// With a one-hour window this counts the calendar years that have at least HoursPerValidYear
	/// samples.
	/// </summary>
	private static int CountValidYears(DateTime[] times, double[] mm) => AnnualMaxima(times, mm, 1).Count;

	private static double MeanDelta(IReadOnlyList<double> values)
	{
		// Null or empty lists give zero, and non-finite entries are left out of both sum and
		// count.
		if (values is null || values.Count == 0)
			return 0.0;
		double sum = 0.0;
		int count = 0;
		for (int index = 0; index < values.Count; index++)
		{
			if (!double.IsFinite(values[index]))
				continue;
			sum += values[index];
			count++;
		}
		return count == 0 ? 0.0 : sum / count;
	}

	/// <summary>
	/// Arrays are copied so scaling the clone leaves the source intact; a null or empty maxima
	/// array becomes an empty one.
	/// </summary>
	private static DesignRainfallTable Clone(DesignRainfallTable source) => new()
	{
		SchemaVersion = source.SchemaVersion,
		SourceStartYear = source.SourceStartYear,
		SourceEndYear = source.SourceEndYear,
		SampleYears = source.SampleYears,
		Source = source.Source,
		DurationsMinutes = (int[])source.DurationsMinutes.Clone(),
		DurationEstimated = (bool[])source.DurationEstimated.Clone(),
		ReturnPeriodsYears = (int[])source.ReturnPeriodsYears.Clone(),
		DepthsMm = (double[])source.DepthsMm.Clone(),
		ObservedMaximaMm = source.ObservedMaximaMm is { Length: > 0 } ? (double[])source.ObservedMaximaMm.Clone() : Array.Empty<double>()
	};

	/// <summary>
	/// Snaps to the 0.1-degree grid, rounding midpoints away from zero.
	/// </summary>
	private static double SnapToEra5Grid(double value) =>
		Math.Round(value * 10.0, MidpointRounding.AwayFromZero) / 10.0;
}
