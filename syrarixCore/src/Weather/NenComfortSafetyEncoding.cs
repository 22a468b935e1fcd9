namespace syrarix.Core.Weather;

/// <summary>
/// Packs a NEN 8100 comfort value and its safety value into one float per probe, so a recorded
/// frame can be shown as either. Both come as normalized colour-scale values: comfort in six
/// steps of 0.2 (A to Unsafe), safety in three steps of 0.5 (no risk to dangerous).
/// </summary>
public static class NenComfortSafetyEncoding
{
    private const int ComfortLevels = 6;
    private const int SafetyLevels = 3;

    /// <summary>A NaN in either value (a probe outside the analysis) packs to NaN.</summary>
    public static float Pack(float comfort, float safety)
    {
        if (float.IsNaN(comfort) || float.IsNaN(safety))
            return float.NaN;

        int comfortLevel = (int)MathF.Round(Math.Clamp(comfort, 0f, 1f) * (ComfortLevels - 1));
        int safetyLevel = (int)MathF.Round(Math.Clamp(safety, 0f, 1f) * (SafetyLevels - 1));
        return comfortLevel * SafetyLevels + safetyLevel;
    }

    public static float Unpack(float packed, bool safety)
    {
        if (float.IsNaN(packed))
            return float.NaN;

        int code = (int)MathF.Round(packed);
        return safety
            ? code % SafetyLevels / (float)(SafetyLevels - 1)
            : code / SafetyLevels / (float)(ComfortLevels - 1);
    }
}
