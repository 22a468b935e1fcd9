namespace syrarix.Core.GIS.Providers;

public static class TerrainSimplifySettings
{
    public static float MaxError { get; set; } = 0.05f;
    public static int MaxNativeSimplifierSamples { get; set; } = 20_000_000;

    /// <summary>
    /// Largest terrain tile edge (samples) that keeps a square tile within the native
    /// simplifier's sample budget; unlimited when the budget is not positive.
    /// </summary>
    public static int MaxNativeSimplifierTileEdgeLength()
    {
        int cap = MaxNativeSimplifierSamples;
        if (cap <= 0) return int.MaxValue;
        // A 20,000,000-sample budget gives edge 4472, since 4472² = 19,998,784; never below 2.
        return Math.Max(2, (int)Math.Floor(Math.Sqrt(cap)));
    }
}
