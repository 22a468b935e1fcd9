/*
 * Sorts one spot's daily sunlight into Sunny, PartialShade, Shade or Mixed from a bitmask of which
 * sampled sun directions reach it. ClassifySunPeriod judges one lit window by comparing its start
 * hour with boundaries interpolated from its end hour. BuildCategoryLut precomputes that for every
 * first and last sample pair. ClassifyLitMask walks the mask, joins lit runs across short dark
 * gaps and keeps the sunniest run. GetLitIntervals returns the same joined runs as hour windows.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Core;

public static class PlantingClassifier
{
    /// <summary>
    /// Lower values mean more sun, so runs are combined with Math.Min to keep the sunniest.
    /// </summary>
    public const byte Sunny = 0;
    public const byte PartialShade = 1;
    public const byte Shade = 2;
    public const byte OpenShade = 3;
    public const byte Mixed = 4;
    public const byte CategoryCount = 5;
    public const float ShadeStartCutoffHour = 16.0f;
    public const float MaxBridgedGapHours = 0.5f;
    public const float MixedMinTotalHours = 6.0f;

    /// <summary>
    /// Paired tables, index for index: a window ending at an end hour is Sunny if it starts no
    /// later than the matching start, interpolating between entries; the Partial tables do the same
    /// for PartialShade.
    /// </summary>
    private static readonly float[] SunnyBoundaryEnds =
    [
        11.0f, 12.0f, 13.0f, 14.0f, 15.0f, 16.0f, 17.0f, 18.0f, 19.0f, 20.0f
    ];

    private static readonly float[] SunnyBoundaryStarts =
    [
         4.0f,  8.0f, 9.2f, 10.0f, 11.1f, 12.0f, 12.4f, 12.65f, 12.8f, 12.9f
    ];

    private static readonly float[] PartialBoundaryEnds =
    [
        9.0f, 10.0f, 11.0f, 12.0f, 13.0f, 14.0f, 15.0f, 16.0f, 17.0f, 18.0f, 19.0f, 20.0f
    ];

    private static readonly float[] PartialBoundaryStarts =
    [
        4.0f, 8.0f, 9.9f, 11.1f, 12.0f, 12.8f, 13.4f, 14.0f, 14.3f, 14.6f, 14.8f, 15.0f
    ];

    /// <summary>
    /// NaN or empty windows and starts from 16:00 on are Shade. Example: 9.0 to 14.5 has Sunny
    /// boundary 10.55, halfway from 10.0 to 11.1, so it is Sunny. 11.0 to 14.5 misses that but
    /// meets the Partial boundary 13.1, so it is PartialShade. Windows ending before 11 can't be
    /// Sunny, and those ending before 9 are Shade.
    /// </summary>
    public static byte ClassifySunPeriod(float startSolarHour, float endSolarHour)
    {
        if (float.IsNaN(startSolarHour) || float.IsNaN(endSolarHour) || endSolarHour <= startSolarHour)
            return Shade;

        if (startSolarHour >= ShadeStartCutoffHour)
            return Shade;

        if (TryGetBoundaryStart(
                SunnyBoundaryEnds,
                SunnyBoundaryStarts,
                endSolarHour,
                out float sunnyStart) &&
            startSolarHour <= sunnyStart)
        {
            return Sunny;
        }

        if (TryGetBoundaryStart(
                PartialBoundaryEnds,
                PartialBoundaryStarts,
                endSolarHour,
                out float partialStart) &&
            startSolarHour <= partialStart)
        {
            return PartialShade;
        }

        return Shade;
    }

    /// <summary>
    /// Entry [start * count + end] holds the category of the window from the start sample to the
    /// end sample, widened by half a step each side; end before start is Shade. Example: hours 8,
    /// 9, 10, ... with step 1 make entry [0, 3] classify 7.5 to 11.5.
    /// </summary>
    public static byte[] BuildCategoryLut(IReadOnlyList<float> solarHours, float stepHours)
    {
        if (solarHours == null || solarHours.Count == 0)
            return Array.Empty<byte>();

        float halfStep = Math.Max(stepHours, 0f) * 0.5f;
        int total = solarHours.Count;
        // Make our lut scale N^2 in directions (for all combos)
        byte[] lut = new byte[total * total];

        for (int startIndex = 0; startIndex < total; startIndex++)
        {
            int rowOffset = startIndex * total;
            float firstHourStart = solarHours[startIndex] - halfStep;

            for (int endIndex = 0; endIndex < total; endIndex++)
            {
                lut[rowOffset + endIndex] = endIndex < startIndex
                    ? Shade
                    : ClassifySunPeriod(firstHourStart, solarHours[endIndex] + halfStep);
            }
        }

        return lut;
    }

    /// <summary>
    /// Sample hours mark step centres, so the window reaches half a step past the first and last
    /// lit sample; a negative step counts as 0.
    /// </summary>
    public static (float StartSolarHour, float EndSolarHour) EstimateSunWindow(float firstLitHour, float lastLitHour, float stepHours)
    {
        float halfStep = Math.Max(stepHours, 0f) * 0.5f;
        return (firstLitHour - halfStep, lastLitHour + halfStep);
    }

    /// <summary>
    /// Dark samples a gap may hold and still be bridged. The epsilon keeps a float quotient just
    /// under a whole number from rounding down: step 0.25 gives 2, and ten-minute steps give 3.
    /// Non-positive or NaN steps give 0.
    /// </summary>
    public static int GetMaxBridgedDarkSteps(float stepHours)
    {
        if (!(stepHours > 0.0f))
            return 0;

        float allowedGapSteps = (MaxBridgedGapHours / stepHours) + 0.0001f;

        return (int)MathF.Floor(allowedGapSteps);
    }

    /// <summary>
    /// Lit samples Mixed needs, rounded up, with the epsilon keeping exact quotients from rising:
    /// step 0.25 gives 24. Non-positive or NaN steps give int.MaxValue, so Mixed is never reached.
    /// </summary>
    public static int GetMixedMinLitSteps(float stepHours)
    {
        if (!(stepHours > 0.0f))
            return int.MaxValue;

        float requiredLitSteps = (MixedMinTotalHours / stepHours) - 0.0001f;

        return (int)MathF.Ceiling(requiredLitSteps);
    }

    /// <summary>
    /// Bit d of word d &gt;&gt; 5 marks direction d as lit. A run closes when more than
    /// maxBridgedDarkSteps dark samples follow it, and the LUT row width must equal numDirections.
    /// Result is Mixed when two or more runs exist, none is Sunny and enough samples are lit.
    /// Example with 2 bridged steps: lit 0, 1, 4 form one run, but lit 0, 1, 5 form two.
    /// </summary>
    public static byte ClassifyLitMask(
        ReadOnlySpan<uint> litMask,
        int numDirections,
        byte[] categoryLut,
        int maxBridgedDarkSteps,
        int minMixedLitSteps)
    {
        if (categoryLut == null)
            return Shade;

        // Clamp to the number of direction bits the mask can hold
        numDirections = Math.Min(numDirections, litMask.Length << 5);

        // Make sure our size fits
        if (numDirections <= 0 || categoryLut.Length < (long)numDirections * numDirections)
            return Shade;

        // Final category found for this pixel, starts out at max shade
        byte finalCategory = Shade;
        // Track the current bright interval start and end indices
        int intervalStart = -1;
        int intervalEnd = -1;
        int intervalCount = 0;
        int litSteps = 0;

        for (int direction = 0; direction < numDirections; direction++)
        {
            if ((litMask[direction >> 5] & (1u << (direction & 31))) == 0)
                continue;

            // The gap is direction - intervalEnd - 1, the dark samples since the previous lit one.
            if (intervalStart < 0)
            {
                intervalStart = direction;
            }
            else if (direction - intervalEnd - 1 > maxBridgedDarkSteps)
            {
                finalCategory = Math.Min(
                    finalCategory,
                    categoryLut[intervalStart * numDirections + intervalEnd]);
                intervalCount++;
                intervalStart = direction;
            }

            intervalEnd = direction;
            litSteps++;
        }

        if (intervalStart < 0)
            return Shade;

        finalCategory = Math.Min(
            finalCategory,
            categoryLut[intervalStart * numDirections + intervalEnd]);
        intervalCount++;

        if (intervalCount >= 2 &&
            finalCategory != Sunny &&
            litSteps >= minMixedLitSteps)
            return Mixed;

        return finalCategory;
    }

    public static bool HasAnySun(ReadOnlySpan<uint> litMask, int numDirections)
    {
        numDirections = Math.Min(numDirections, litMask.Length << 5);

        for (int direction = 0; direction < numDirections; direction++)
        {
            if ((litMask[direction >> 5] & (1u << (direction & 31))) != 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Joins runs as ClassifyLitMask does, but returns each run as a window widened by half a step;
    /// a null hour list gives an empty list.
    /// </summary>
    public static List<(float StartSolarHour, float EndSolarHour)> GetLitIntervals(
        ReadOnlySpan<uint> litMask,
        IReadOnlyList<float> solarHours,
        float stepHours,
        int maxBridgedDarkSteps)
    {
        var intervals = new List<(float StartSolarHour, float EndSolarHour)>();
        // Ensure the direction count fits both the hour list and the mask
        int directions = Math.Min(solarHours?.Count ?? 0, litMask.Length << 5);

        // Track current bright interval
        int intervalStart = -1;
        int intervalEnd = -1;

        for (int direction = 0; direction < directions; direction++)
        {
            if ((litMask[direction >> 5] & (1u << (direction & 31))) == 0)
                continue;

            if (intervalStart < 0)
            {
                intervalStart = direction;
            }
            else if (direction - intervalEnd - 1 > maxBridgedDarkSteps)
            {
                // Bridged gap exceeded, do not consider this new bright section part of the current interval
                intervals.Add(EstimateSunWindow(
                    solarHours[intervalStart],
                    solarHours[intervalEnd],
                    stepHours));
                intervalStart = direction;
            }

            intervalEnd = direction;
        }

        // Close the final window
        if (intervalStart >= 0)
        {
            intervals.Add(EstimateSunWindow(
                solarHours[intervalStart],
                solarHours[intervalEnd],
                stepHours));
        }

        return intervals;
    }

    /// <summary>
    /// Interpolates linearly between the bracketing entries: false below the first end, and the
    /// last start at or after the last end. ends must ascend and match starts in length.
    /// </summary>
    private static bool TryGetBoundaryStart(
        float[] ends,
        float[] starts,
        float endSolarHour,
        out float boundaryStart)
    {
        boundaryStart = 0f;

        if (endSolarHour < ends[0])
            return false;

        int lastIndex = ends.Length - 1;

        if (endSolarHour >= ends[lastIndex])
        {
            boundaryStart = starts[lastIndex];
            return true;
        }

        for (int i = 1; i <= lastIndex; i++)
        {
            if (endSolarHour > ends[i])
                continue;

            float t = (endSolarHour - ends[i - 1]) /
                      (ends[i] - ends[i - 1]);

            boundaryStart = starts[i - 1] + t * (starts[i] - starts[i - 1]);
            return true;
        }

        boundaryStart = starts[lastIndex];
        return true;
    }
}
