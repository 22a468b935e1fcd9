/*
 * Holds one projection scenario's weather inputs: a baseline and 2050 and 2075 EPW file names,
 * each with optional file text, optional temperature and precipitation delta arrays for both
 * years, and an optional baseline design rainfall table.
 */
namespace syrarix.Data
{
    /// <summary>Embedded weather scenario data. One entry per projection scenario; <c>Baseline*</c> fields
    /// may be duplicated across entries.</summary>
    internal sealed class EmbeddedWeatherScenarioData
    {
        public string ProjectionScenarioId { get; set; }
        public string BaselineFileName { get; set; }
        /// <summary>
        /// The file names are non-nullable while their contents are nullable, so an entry can name
        /// an EPW file without carrying its text.
        /// </summary>
        public string? BaselineEpwContents { get; set; }
        public string Projection2050FileName { get; set; }
        public string? Projection2050EpwContents { get; set; }
        public string Projection2075FileName { get; set; }
        public string? Projection2075EpwContents { get; set; }
        public double[]? Deltas2050Temp { get; set; }
        public double[]? Deltas2075Temp { get; set; }
        public double[]? Deltas2050Precip { get; set; }
        public double[]? Deltas2075Precip { get; set; }
        public DesignRainfallTable? DesignRainfallBaseline { get; set; }
    }
}
