/*
 * Builds EPW weather files for a fixed location in the background. It downloads ERA5-Land history
 * for 2010 to 2023, turns it into a typical year written as one EPW, and, when a projection file
 * is present, morphs that year toward 2050, 2075 and 2100 using monthly deltas, writing one EPW
 * per target year. The command returns at once, and the outcome is reported on the command line
 * from the UI thread.
 */
using System.IO;
using syrarix.Core.Weather;
using syrarix.Core.Geolocation;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using static syrarix.Core.Weather.ClimateMorpher;

namespace syrarix
{
  public class SyrarixCDSCommand : Command
  {
    public override string EnglishName => "syrarixCDSCommand";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      double lat = 50.5;
      double lon = 3.98;

      DateTime utcNow = DateTime.UtcNow;
      // The time zone offset, taken at the current UTC month, day and hour, is used for every file
      // written.
      int tzOffset = Helpers.FindTimeDifferenceToUTCTime(lat, lon, utcNow.Month, utcNow.Day, utcNow.Hour);


      string apiKey = "YOUR_CDS_API_KEY"; // Replace with actual key

      // The data store is reached where the settings point.
      Era5LandClient.BaseAddress = syrarix.Data.Constants.CdsApiUrl;
      var client = new Era5LandClient(apiKey);

      // Runs off the UI thread; any exception ends the whole run and is printed as a failure.
      Task.Run(async () =>
      {
        try
        {

          // Requests eight variables over the date range. The returned folder receives the
          // download and all EPW outputs.
          string outputDir = await client.DownloadAsync(
              lat, lon,
              new DateTime(2010, 1, 1),
              new DateTime(2023, 12, 31),
              new[] { "2m_temperature", "2m_dewpoint_temperature", "surface_pressure", "total_precipitation", "surface_solar_radiation_downwards", "surface_thermal_radiation_downwards", "10m_u_component_of_wind", "10m_v_component_of_wind" },
              @"C:\Users\user\Downloads\test");

          var processor = new TmyProcessor();

          // Output EPW
          string epwPath = Path.Combine(outputDir, "ERA5_TMY.epw");

          // A. Generate Base TMY from History (2010-2023)
          var baseTmy = processor.LoadAndProcessTmy(outputDir, lat, lon, tzOffset);
          processor.WriteEpwFile(baseTmy, epwPath, lat, lon, tzOffset);

          // Process Copernicus projections
          var copClient = new CopernicusProjectionClient(apiKey);
          string projDataPath = @"C:\Users\user\Downloads\test2.nc";
          // Without the projection file, only the base EPW is written.
          if (File.Exists(projDataPath))
          {
            // Load first (Wait for complete)
            copClient.LoadFullTimeSeries(projDataPath);

            // Loop Variables
            int[] targetYears = new[] { 2050, 2075, 2100 };
            // Deltas for each target year are computed against 2020.
            int baseYear = 2020;

            foreach (int tYear in targetYears)
            {
              var (dTemp, dPrecip) = copClient.CalculateDeltas(projDataPath, baseYear, tYear);

              // A year with no temperature deltas, or with all-zero ones, writes no file.
              if (dTemp != null)
              {
                if (dTemp.All(v => v == 0) && dTemp.Length != 0 && dTemp[0] == 0)
                {
                  continue;
                }

                // Radiation deltas are twelve zeros, while temperature and precipitation come from
                // the projection.
                MonthDeltas deltas = new MonthDeltas
                {
                  DeltaTempC = dTemp,
                  DeltaPrecipPct = dPrecip,
                  DeltaRadiationPct = new double[12]
                };
                // Apply Morph
                var morphedEpw = new ClimateMorpher().Morph(baseTmy, deltas);

                // Output EPW
                string epwPath2 = Path.Combine(outputDir, $"ERA5_TMY_{tYear}_SSP245.epw");
                processor.WriteEpwFile(morphedEpw, epwPath2, lat, lon, tzOffset);
              }
            }
          }

          RhinoApp.InvokeOnUiThread(() =>
          {
            RhinoApp.WriteLine($"Weather Generation Complete. TZ used: {tzOffset}");
          });
        }
        catch (Exception ex)
        {
          RhinoApp.InvokeOnUiThread(() =>
          {
            RhinoApp.WriteLine($"Weather Generation failed: {ex.Message}");
          });
        }
      });

      return Result.Success;
    }
  }
}
