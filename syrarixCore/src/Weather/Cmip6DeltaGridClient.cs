using System.Net.Http;
using syrarix.Data;
using PureHDF;
using PureHDF.Selections;

namespace syrarix.Core.Weather;

/// <summary>
/// Reads the precomputed CMIP6 monthly anomaly grid for four SSP scenarios
/// and the horizons 2050 and 2075.
///
/// One NetCDF-4 file with the variables dt and dpr, each shaped
/// (n_scenario=4,n_horizon=2,n_month=12,lat=180,lon=360), on a 1-degree
/// cell-CENTER grid (lat -89.5..89.5, lon -179.5..179.5). Single download,
/// cached once, each query reads just the enclosing cell's contiguous
/// 96-value block via PureHDF.
/// </summary>
public class Cmip6DeltaGridClient
{
	public const string DefaultGridUrl = "https://syrarix.example/api/climate/cmip6-deltas";

	private const string GridVersion = "v1";

	/// <summary>Dimension sizes of the grid.</summary>
	private const int Nhorizon = 2; // 2050, 2075
	private const int Nmonth   = 12;
	private const int Nlat     = 180;
	private const int Nlon     = 360;

	private static readonly string[] Scenarios =
	{
		"ssp126",
		"ssp245",
		"ssp370",
		"ssp585",
	};
	private static readonly int Nscenario = Scenarios.Length;

	private static readonly HttpClient Http = CreateHttp();

	private readonly string _url;
	private readonly string _cachePath;

	public Cmip6DeltaGridClient(string cacheDir, string url = DefaultGridUrl)
	{
		_url = url;
		Directory.CreateDirectory(cacheDir);
		_cachePath = Path.Combine(cacheDir, $"cmip6_deltas_{GridVersion}.nc");
	}

	private static HttpClient CreateHttp()
	{
		return new HttpClient
		{
			Timeout = TimeSpan.FromMinutes(5),
			DefaultRequestHeaders = { { "User-Agent", "Syrarix-Weather-Client/1.0" } }
		};
	}

	public async Task<ClimateDeltas> GetDeltasAsync(double lat, double lon, string scenarioId, CancellationToken ct)
	{
		await EnsureFileAsync(ct);

		// An unrecognised scenario token leaves si at -1, and that is replaced with index 1
		// (ssp245) instead of throwing.
		int si = Array.IndexOf(Scenarios, ClimateProjectionScenarios.GetCacheToken(scenarioId));
		if (si < 0)
			si = 1; // unknown scenario id falls back to SSP2-4.5, the IPCC central scenario

		// Cell centres sit at -89.5 + i, so adding 89.5 and rounding picks the nearest centre; for
		// example lat 40.2 gives 129.7, which rounds to row 130 (centre 40.5). Out-of-range input
		// is clamped to the edge rows.
		int i = Clamp((int)Math.Round(lat + 89.5), 0, Nlat - 1);
		// Longitude is first folded into -180..180 so that inputs such as 350 land on the same
		// column as -10.
		int j = Clamp((int)Math.Round(NormalizeLon(lon) + 179.5), 0, Nlon - 1);

		using var file = H5File.OpenRead(_cachePath);
		var dt = ReadCellColumn(FindDataset(file, "dt"), i, j);
		var dp = ReadCellColumn(FindDataset(file, "dpr"), i, j);

		return new ClimateDeltas
		{
			Dt2050 = MonthColumn(dt, si, 0), Dt2075 = MonthColumn(dt, si, 1),
			Dpr2050 = MonthColumn(dp, si, 0), Dpr2075 = MonthColumn(dp, si, 1)
		};
	}

	private static double NormalizeLon(double lon)
	{
		while (lon > 180) lon -= 360;
		while (lon < -180) lon += 360;
		return lon;
	}

	private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

	private static double[] MonthColumn(float[] cell, int si, int hi)
	{
		var r = new double[Nmonth];
		for (int m = 0; m < Nmonth; m++)
		{
			// The cell block comes back flattened as (scenario, horizon, month), 4 x 2 x 12
			// values, so scenario 2, horizon 1, month 3 gives (2*2+1)*12+3 = 63.
			int k = (si * Nhorizon + hi) * Nmonth + m; // row-major (scenario,horizon,month,y,x)
			float v = k >= 0 && k < cell.Length ? cell[k] : float.NaN;
			// NaN fill values and out-of-range indices both become 0, so a missing cell reads as
			// "no change".
			r[m] = float.IsNaN(v) ? 0 : v;
		}
		return r;
	}

	private static IH5Dataset FindDataset(IH5Group file, string name)
	{
		// Dataset names are tried exactly first, then matched case-insensitively across the root
		// children.
		try { return file.Dataset(name); }
		catch { /* fall through to a scan */ }
		foreach (var child in file.Children())
			if (child is IH5Dataset ds && string.Equals(ds.Name, name, StringComparison.OrdinalIgnoreCase))
				return ds;
		throw new InvalidOperationException($"Dataset '{name}' not found in the climate delta grid.");
	}

	/// <summary>
	/// Blocked read of the four scenarios for one enclosing cell: a single
	/// selection returning Nscenario x 2 x 12 values, tiny and decompressed
	/// once rather than read 96 times.
	/// </summary>
	private static float[] ReadCellColumn(IH5Dataset ds, int i, int j)
	{
		var sel = new HyperslabSelection(5,
			new ulong[] { 0, 0, 0, (ulong)i, (ulong)j },
			new ulong[] { (ulong)Nscenario, 2UL, 12UL, 1UL, 1UL });
		// The variables may be stored as float or double; a failed float read is retried as double
		// and narrowed.
		try
		{
			return ds.Read<float[]>(sel);
		}
		catch
		{
			double[] asDouble = ds.Read<double[]>(sel);
			var asFloat = new float[asDouble.Length];
			for (int n = 0; n < asDouble.Length; n++)
				asFloat[n] = (float)asDouble[n];
			return asFloat;
		}
	}

	private async Task EnsureFileAsync(CancellationToken ct)
	{
		// Any non-empty file counts as a complete cache, so the download writes to a temporary
		// name and only renames it once the copy has finished.
		if (File.Exists(_cachePath) && new FileInfo(_cachePath).Length > 0)
			return;

		string tmp = _cachePath + ".download";
		using var resp = await Http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct);
		resp.EnsureSuccessStatusCode();
		using (var s = await resp.Content.ReadAsStreamAsync())
		using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
			await s.CopyToAsync(f, 81920, ct);
		// Overwrite is set so that a leftover file at the cache path does not make the rename
		// throw.
		File.Move(tmp, _cachePath, true);
	}

	public sealed class ClimateDeltas
	{
		public double[] Dt2050 { get; set; }
		public double[] Dt2075 { get; set; }
		public double[] Dpr2050 { get; set; }
		public double[] Dpr2075 { get; set; }
	}
}
