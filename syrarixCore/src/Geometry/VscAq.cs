/*
 * Models a daylight sky and sums its light over the upper hemisphere. CieSkyModel maps an upward
 * view direction to a relative luminance: under the overcast type it falls from the zenith value
 * to a third of it at the horizon, and it is constant for the other types. DaylightSkySampler lays
 * out directions on a golden-angle spiral and adds up each one's luminance weighted by its
 * vertical component.
 */
namespace syrarix.Core.Geometry;

public sealed class CieSkyModel
{
    public CieSkyModel(CieSkyType skyType, DateTime timestamp, double latitude = 0, double longitude = 0, float zenithLuminance = 1.0f)
    {
        SkyType = skyType;
        Timestamp = timestamp;
        Latitude = latitude;
        Longitude = longitude;
        // A luminance of zero or less falls back to 1, so the scaled results stay positive.
        ZenithLuminance = zenithLuminance <= 0 ? 1.0f : zenithLuminance;
    }

    public CieSkyType SkyType { get; }

    public DateTime Timestamp { get; }

    public double Latitude { get; }

    public double Longitude { get; }

    public float ZenithLuminance { get; }

    public static CieSkyModel CreateDefaultVscSky(double latitude = 0, double longitude = 0)
    {
        var time = new DateTime(2020, 9, 21, 12, 0, 0, DateTimeKind.Unspecified);
        return new CieSkyModel(CieSkyType.StandardOvercast, time, latitude, longitude);
    }

    /// <summary>
    /// Returns the relative sky luminance for an approximate unit view direction.
    /// Z is expected to be positive upward.
    /// </summary>
    public float RelativeLuminance(Vector3f direction)
    {
        // Directions below the horizon clamp to 0. For example, an overcast sky gives
        // ZenithLuminance at z = 1 and a third of it at z = 0.
        float zenith = Math.Clamp(direction.Z, 0.0f, 1.0f);
        return SkyType switch
        {
            CieSkyType.StandardOvercast => ZenithLuminance * (1.0f + 2.0f * zenith) / 3.0f,
            _ => ZenithLuminance,
        };
    }
}

public static class DaylightSkySampler
{
    private const float TwoPi = MathF.PI * 2.0f;
    /// <summary>
    /// The golden angle in radians; stepping by it keeps successive samples from lining up in
    /// azimuth.
    /// </summary>
    private const float GoldenAngle = 2.3999631f;

    public static Vector3f[] GenerateUpperHemisphereDirections(int count)
    {
        count = Math.Max(1, count);
        var directions = new Vector3f[count];
        for (int i = 0; i < count; i++)
        {
            // Heights sit at band midpoints; for example, a count of 4 gives 0.125, 0.375, 0.625
            // and 0.875, so no sample lies exactly on the horizon or at the zenith.
            float z = (i + 0.5f) / count;
            float r = MathF.Sqrt(MathF.Max(0.0f, 1.0f - z * z));
            float theta = i * GoldenAngle;
            directions[i] = new Vector3f(r * MathF.Cos(theta), r * MathF.Sin(theta), z);
        }

        return directions;
    }

    public static float ComputeHorizontalIlluminanceDenominator(Vector3f[] directions, CieSkyModel sky)
    {
        if (directions == null || directions.Length == 0)
        {
            return 0.0f;
        }

        float sum = 0.0f;
        foreach (var direction in directions)
        {
            // This is a cosine weight against the vertical; the sum is neither divided by the
            // count nor scaled by solid angle.
            float cosTheta = MathF.Max(0.0f, direction.Z);
            sum += sky.RelativeLuminance(direction) * cosTheta;
        }

        return sum;
    }
}
