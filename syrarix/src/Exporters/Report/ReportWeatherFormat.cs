namespace syrarix.Exporters.Report;

/// <summary>Small meteorological helpers shared with report composition and rendering.</summary>
internal static class ReportWeatherFormat
{
    /// <summary>The eight-point compass label set used in user-facing prose.</summary>
    public static string DirectionLabel(double degrees)
    {
        string[] names = { "North", "North-East", "East", "South-East", "South", "South-West", "West", "North-West" };
        // The double modulo maps negative angles into 0–360 before rounding to a 45° sector. For
        // example −10 becomes 350, which rounds to 8 and wraps to North.
        int index = (int)Math.Round(((degrees % 360.0) + 360.0) % 360.0 / 45.0) % names.Length;
        return names[index];
    }

    /// <summary>
    /// Unknown labels sort after all eight compass points.
    /// </summary>
    public static int DirectionOrder(string direction) => direction switch
    {
        "North" => 0, "North-East" => 1, "East" => 2, "South-East" => 3,
        "South" => 4, "South-West" => 5, "West" => 6, "North-West" => 7,
        _ => 8,
    };

    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Maps a one-based EPW hour (1–24) to a zero-based hour; any other value is clamped to 0–23.</summary>
    public static int NormalizeEpwHour(int hour) => hour is >= 1 and <= 24 ? Math.Clamp(hour - 1, 0, 23) : Math.Clamp(hour, 0, 23);
}
