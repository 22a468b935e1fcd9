/*
 * Turns a window of a canopy height raster into geolocated trees. Segment hands the heights to
 * native crown segmentation and converts each returned pixel to a global raster pixel, then to
 * longitude and latitude. It frees the native tree buffer before logging tree density.
 */
using System;
using System.Collections.Generic;
using syrarix.Core.Geometry;

namespace syrarix.Core.GIS;

/// <summary>
/// A tree located by segmentation of a canopy height raster. Geographic
/// coordinates, not document meters.
/// </summary>
public sealed class CanopyTree
{
    public double Lon;
    public double Lat;
    public double HeightMeters;
    public double CrownWidthMeters;
    /// <summary>
    /// Stable seed derived from the tree's global raster pixel.
    /// </summary>
    public int Seed;
}

public static class CanopyCrownSegmenter
{
    private const double DegreesToRadians = Math.PI / 180.0;

    /// <summary>
    /// Returns an empty list for an unusable window, a native failure or no trees, logging the last
    /// two cases.
    /// </summary>
    public static unsafe List<CanopyTree> Segment(
        CanopyHeightWindow window,
        double centerLat,
        Action<string> logger = null)
    {
        var result = new List<CanopyTree>();
        // Windows with a width or height of two pixels or fewer yield an empty list without
        // calling the native code.
        if (window?.Heights == null || window.Width <= 2 || window.Height <= 2)
        {
            return result;
        }

        // Web-Mercator pixels shrink on the ground by cos(latitude).
        var pixelSizeMeters = window.MercatorMetersPerPixel * Math.Cos(centerLat * DegreesToRadians);

        var status = NativeMethods.SegmentCanopyCrowns(
            window.Heights, window.Width, window.Height, pixelSizeMeters,
            out var treesPtr, out var treeCount, out var compactness);
        if (status != 0)
        {
            logger?.Invoke($"Canopy segmentation failed (native status {status}).");
            return result;
        }

        if (treesPtr == IntPtr.Zero || treeCount <= 0)
        {
            logger?.Invoke("Canopy segmentation: no trees above the height threshold.");
            return result;
        }

        try
        {
            // The span reads the native array in place, so it must be consumed before
            // FreeCanopyTrees; the finally frees the buffer even if conversion throws.
            var span = new ReadOnlySpan<NativeMethods.SyrarixCanopyTree>((void*)treesPtr, treeCount);
            result.Capacity = treeCount;
            foreach (ref readonly var tree in span)
            {
                // Tree pixels are relative to the window; adding the window origin gives the
                // global pixel used for both location and seed.
                var globalX = window.GlobalPixelX + tree.PixelX;
                var globalY = window.GlobalPixelY + tree.PixelY;
                var (lon, lat) = MetaCanopyHeightReader.GlobalPixelToLonLat(globalX, globalY);

                result.Add(new CanopyTree
                {
                    Lon = lon,
                    Lat = lat,
                    HeightMeters = tree.HeightMeters,
                    CrownWidthMeters = tree.CrownWidthMeters,
                    Seed = DeterministicSeed(globalX, globalY),
                });
            }
        }
        finally
        {
            NativeMethods.FreeCanopyTrees(treesPtr);
        }

        // Hectares are window pixels times the ground pixel size squared, so 500 by 500 pixels at
        // 2 m is 100 ha. The 0.01 floor keeps the per-hectare rate finite.
        var areaHa = window.Width * pixelSizeMeters * window.Height * pixelSizeMeters / 10000.0;
        logger?.Invoke($"Canopy segmentation: {result.Count} trees over {areaHa:F1} ha " +
                       $"({result.Count / Math.Max(areaHa, 0.01):F0}/ha) at {compactness:F2} m/px.");
        return result;
    }

    // Mixes the tree's global pixel rather than its index, so the seed stays
    // the same whichever window the tree was found in.
    private static int DeterministicSeed(long gx, long gy)
    {
        // Combines both coordinates by multiply and XOR, then applies xorshift-multiply steps
        // using logical right shifts.
        var mixed = gx * unchecked((long)0x9E3779B97F4A7C15UL) ^ gy * unchecked((long)0xC2B2AE3D27D4EB4FUL);
        var z = (mixed ^ (mixed >>> 29)) * unchecked((long)0xBF58476D1CE4E5B9UL);
        // Masking with 0x7fffffff clears the sign bit, so the seed is never negative.
        return unchecked((int)((z ^ (z >>> 32)) & 0x7fffffff));
    }
}
