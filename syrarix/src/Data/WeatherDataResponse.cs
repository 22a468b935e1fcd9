namespace syrarix.Data
{
    /// <summary>
    /// The weather API's answer to a location lookup: where the climate file (a zip holding an
    /// .epw) for that location is downloaded from.
    /// </summary>
    public class WeatherDataResponse
    {
        public string DownloadUrl { get; set; }
    }
}
