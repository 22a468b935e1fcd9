namespace syrarix.Core.Geolocation;

public static class Helpers
{
    /// <summary>
    /// Whole hours between the site's local time and UTC (local minus UTC) at the given local date
    /// and hour, in the site's time zone; see <see cref="SolarTimeMode"/> for which clock is meant.
    /// </summary>
    public static int FindTimeDifferenceToUTCTime(double latitude, double longitude, int month, int day, int hour,
        SolarTimeMode solarTimeMode = SolarTimeMode.CivilLocalTime)
    {
        var utc = Core.Helpers.GetUtcTimeForLocalHour(latitude, longitude, month, day, hour, solarTimeMode);
        var local = Core.Helpers.CreateLocalTime(month, day, hour, 0);
        return (int)Math.Round((local - utc).TotalHours);
    }
}
