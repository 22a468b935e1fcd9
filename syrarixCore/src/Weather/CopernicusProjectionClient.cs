using System.Linq;
using PureHDF;
using PureHDF.Selections;

namespace syrarix.Core.Weather
{
	/// <summary>
	/// Minimal client to read downscaled CORDEX (EURO-CORDEX / CMIP6-CORDEX) projection NetCDF files.
	/// We calculate monthly temperature deltas from a baseline period to the target projection year (e.g. 2050).
	/// </summary>
	public class CopernicusProjectionClient
	{
		private readonly Era5LandClient _baseClient;

		public CopernicusProjectionClient(string apiKey)
		{
			_baseClient = new Era5LandClient(apiKey);
		}

		/// <summary>
		/// Computes 12-month average monthly temperature deltas from baseline to target year.
		/// Precipitation deltas are returned as zeros.
		/// </summary>
		/// <param name="filePath">Local path to downscaled NetCDF projection file.</param>
		/// <param name="baselineYear">Baseline center year.</param>
		/// <param name="targetYear">Target projection center year (e.g. 2050).</param>
		/// <param name="smoothingWindowYears">Smoothing window in years for climatological normals (default 10).</param>
		public (double[] monthlyTempDeltas, double[] monthlyPrecipDeltas) CalculateDeltas(string filePath, int baselineYear, int targetYear, int smoothingWindowYears = 10)
		{
			var (allTemp, allDates) = LoadFullTimeSeries(filePath);

			double[] GetClimatology(int centerYear)
			{
				var sums = new double[12];
				var counts = new int[12];
				// The window spans centerYear plus or minus half the window, inclusive; with the
				// default of 10 and a centre of 2050 it covers 2045..2055, which is 11 years.
				int startYear = centerYear - (smoothingWindowYears / 2);
				int endYear = centerYear + (smoothingWindowYears / 2);

				// Determine actual data range from array length
				// Copernicus projection data is taken to start in 2015
				int dataStartYear = 2015;
				// The series is assumed to be whole years of monthly values starting in January
				// 2015, so the year range is inferred from the length alone and no dates are read.
				int dataEndYear = dataStartYear + (allTemp.Length / 12) - 1;

				if (startYear > dataEndYear || endYear < dataStartYear)
					return null;

				for (int y = startYear; y <= endYear; y++)
				{
					int idx = y - dataStartYear;
					// Only years with all 12 months present are added, so partial trailing years
					// are skipped.
					if (idx >= 0 && (idx * 12 + 11) < allTemp.Length)
					{
						for (int m = 0; m < 12; m++)
						{
							sums[m] += allTemp[idx * 12 + m];
							counts[m]++;
						}
					}
				}

				var avg = new double[12];
				for (int m = 0; m < 12; m++)
				{
					// Every month has the same count, so a zero here means no year in the window
					// overlaps the data.
					if (counts[m] == 0) return null;
					avg[m] = sums[m] / counts[m];
				}
				return avg;
			}

			// An empty series, or a baseline or target window outside the data, yields all-zero
			// deltas rather than an error.
			if (allTemp.Length == 0)
				return (new double[12], new double[12]);

			// Calculate averages for baseline and target periods
			double[] baseAvg = GetClimatology(baselineYear);
			double[] targetAvg = GetClimatology(targetYear);

			// Fallback to zero deltas if data does not cover baseline or target
			if (baseAvg == null)
			{
				return (new double[12], new double[12]);
			}
			if (targetAvg == null)
			{
				return (new double[12], new double[12]);
			}

			var tempDeltas = new double[12];
			// The precipitation array is left as zeros.
			var precipDeltas = new double[12];
			for (int m = 0; m < 12; m++)
			{
				tempDeltas[m] = targetAvg[m] - baseAvg[m];
			}

			return (tempDeltas, precipDeltas);
		}

		/// <summary>
		/// Loads the full monthly temperature time series from the NetCDF file; the date series is returned empty.
		/// </summary>
		public (double[] monthlyTemp, double[] monthlyDates) LoadFullTimeSeries(string filePath)
		{
			double[] timeSeries = Array.Empty<double>();
			double[] dateSeries = Array.Empty<double>();

			try
			{
				using var file = H5File.OpenRead(filePath);

				// 1. Scan all datasets at root
				var rootDatasets = new List<string>();
				foreach (var obj in file.Children())
					if (obj is IH5Dataset ds)
						rootDatasets.Add(ds.Name);

				// 2. Find temperature dataset
				string tempDatasetName = null;
				string[] knownNames = { "tas", "t2m", "temp", "temperature", "monthly_temperature", "t", "tx", "dtr" };
				
				foreach (string known in knownNames)
				{
					var found = rootDatasets.FirstOrDefault(n => n.Equals(known, StringComparison.OrdinalIgnoreCase));
					if (found != null)
					{
						tempDatasetName = found;
						break;
					}
				}

				if (tempDatasetName == null)
				{
					tempDatasetName = rootDatasets.FirstOrDefault(n => 
						(n.IndexOf("temp", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("tas", StringComparison.OrdinalIgnoreCase) >= 0) &&
						file.Dataset(n).Space.Dimensions.Length >= 2);
				}

				if (tempDatasetName == null)
				{
					var coordNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { 
						"time", "lat", "lon", "latitude", "longitude", "bnds", "bounds", "height", "time_bnds" 
					};
					tempDatasetName = rootDatasets.FirstOrDefault(n => 
						!coordNames.Contains(n) && file.Dataset(n).Space.Dimensions.Length >= 2);
				}

				if (tempDatasetName == null)
					return (timeSeries, dateSeries);

				var tempDataset = file.Dataset(tempDatasetName);
				var dims = tempDataset.Space.Dimensions;
				// The longest dimension is taken as time; a grid with more lat or lon points than
				// time steps would pick the wrong axis.
				var timeDim = 0;
				for (int d = 1; d < dims.Length; d++)
					if (dims[d] > dims[timeDim])
						timeDim = d;
				// Time is the longest dimension, so this is the largest of the dataset's dimension
				// sizes.
				int count = (int)dims[timeDim];

				double[] values;
				try
				{
					values = tempDataset.Read<double[]>();
				}
				catch
				{
					values = Array.ConvertAll(tempDataset.Read<float[]>(), f => (double)f);
				}

				// Calculate stride
				long stride = 1;
				for (int i = timeDim + 1; i < dims.Length; i++)
					stride *= (long)dims[i];

				// Extract time slices
				timeSeries = new double[count];
				for (int i = 0; i < count; i++)
				{
					// This takes the first element of each time slice, i.e. the first grid point
					// only, with no spatial average. It indexes correctly only when time is the
					// leading dimension.
					long flatIdx = i * stride;
					if (flatIdx < values.Length)
						timeSeries[i] = values[flatIdx];
				}

				// Apply scale_factor / add_offset
				try
				{
					double scaleFactor = 1.0, addOffset = 0.0;
					foreach (var attr in tempDataset.Attributes())
					{
						if (attr.Name == "scale_factor")
							scaleFactor = Convert.ToDouble(attr.Read<double>());
						else if (attr.Name == "add_offset")
							addOffset = Convert.ToDouble(attr.Read<double>());
					}

					// Packed values are unpacked as value * scale_factor + add_offset; attribute
					// read failures are ignored and leave the raw values.
					if (scaleFactor != 1.0 || addOffset != 0.0)
					{
						for (int i = 0; i < timeSeries.Length; i++)
							timeSeries[i] = (timeSeries[i] * scaleFactor) + addOffset;
					}
				}
				catch { }

				// Celsius conversion if Kelvin detected
				if (timeSeries.Length > 0 && timeSeries.Average() > 200.0)
				{
					for (int i = 0; i < timeSeries.Length; i++)
						timeSeries[i] -= 273.15;
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException($"Failed to read projection file '{filePath}'.", ex);
			}

			return (timeSeries, dateSeries);
		}

	}
}
