namespace syrarix.Core;

/// <summary>
/// Computes a finer point spacing for single-particle shadow bakes when the
/// GPU bitmap size limit would otherwise cap the render resolution.
/// </summary>
public static class SingleShadowBakeSpacing
{
    /// <summary>
    /// Target total pixel count across all bitmaps of the bake.
    /// </summary>
    public const long TargetPixelCount = 8_000_000;

    /// <summary>
    /// Lower bound for the adapted spacing.
    /// </summary>
    public const float MinSpacingMeters = 0.01f;

    /// <summary>
    /// Computes the spacing (in meters) to use for the road bake.
    /// Returns the input unchanged when no finer spacing is possible or needed.
    /// </summary>
    public static float ComputeMeters(
        float currentSpacingMeters,
        IEnumerable<(int width, int height)>? bitmapSizes,
        int maxBitmapDimension,
        long maxBitmapPixelCount)
    {
        // A non-finite or non-positive spacing is treated as 1 m so the division below stays
        // meaningful.
        if (!IsFinitePositive(currentSpacingMeters))
        {
            currentSpacingMeters = 1f;
        }

        // No bitmap constraint: nothing to adapt to.
        if (bitmapSizes is null || maxBitmapDimension <= 0 || maxBitmapPixelCount <= 0)
        {
            return currentSpacingMeters;
        }

        var totalInputPixels = 0L;
        var bitmapBound = double.PositiveInfinity;

        foreach (var (width, height) in bitmapSizes)
        {
            // Empty or invalid sizes are skipped rather than failing; if all are skipped the total
            // stays zero and the input is returned.
            if (width <= 0 || height <= 0)
            {
                continue;
            }

            // Widened to long before multiplying so large dimensions cannot overflow int.
            var pixCount = (long)width * height;
            totalInputPixels += pixCount;

            // Each bitmap may grow until it hits the dimension or pixel limit.
            var widthBound = (double)maxBitmapDimension / width;
            var heightBound = (double)maxBitmapDimension / height;
            // Pixel count grows with the square of the scale factor, hence the root. A 1000x1000
            // bitmap with a 4,000,000 pixel limit may grow by sqrt(4) = 2.
            var pixelBound = Math.Sqrt((double)maxBitmapPixelCount / pixCount);
            // The tightest bitmap decides, since all bitmaps share one spacing.
            bitmapBound = Math.Min(bitmapBound, Math.Min(widthBound, Math.Min(heightBound, pixelBound)));
        }

        if (totalInputPixels <= 0)
        {
            return currentSpacingMeters;
        }

        // Both limits scale linear spacing, so pixel counts enter through a square root. Example:
        // 2,000,000 input pixels against the 8,000,000 target gives sqrt(4) = 2, halving the
        // spacing if no single bitmap is tighter.
        var bound = Math.Min(Math.Sqrt((double)TargetPixelCount / totalInputPixels), bitmapBound);
        // No finer spacing possible under both limits.
        if (bound <= 1.0 || double.IsNaN(bound) || double.IsInfinity(bound))
        {
            return currentSpacingMeters;
        }

        var candidate = (float)(currentSpacingMeters / bound);
        if (!IsFinitePositive(candidate))
        {
            return currentSpacingMeters;
        }

        // Clamping can push the candidate back toward or above the current value; the comparison
        // below then keeps the current spacing.
        candidate = Math.Max(candidate, MinSpacingMeters);

        // Safety: effective quality never degrades below the current value.
        return IsFiner(candidate, currentSpacingMeters) ? candidate : currentSpacingMeters;
    }

    /// <summary>
    /// True when the candidate spacing is finer than the current one.
    /// Compares with a 1% relative tolerance: the derived value carries
    /// floating-point error, so an exact comparison would be unstable.
    /// </summary>
    public static bool IsFiner(float candidateSpacingMeters, float currentSpacingMeters)
    {
        if (!IsFinitePositive(candidateSpacingMeters))
        {
            return false;
        }

        // Any valid candidate beats an invalid current spacing.
        if (!IsFinitePositive(currentSpacingMeters))
        {
            return true;
        }

        // Example: with current 0.5, the candidate must be below 0.495 to count as finer.
        return candidateSpacingMeters < currentSpacingMeters * (1f - 0.01f);
    }

    private static bool IsFinitePositive(float value) =>
        value > 0 && !float.IsNaN(value) && !float.IsInfinity(value);
}
