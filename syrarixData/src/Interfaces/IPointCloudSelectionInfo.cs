/*
 * Describes a selected point cloud for display as immutable objects: identity, point and page
 * counts, colour and value flags, elevation and plan bounds, and per-class point counts. Null
 * names and null class lists are replaced with empty values. Bounds left unset default to NaN, so
 * HasElevationRange and HasPlanBounds report false and callers can tell that no bounds were given.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data.Interfaces;

public sealed class PointCloudClassificationCategory
{
    public PointCloudClassificationCategory(int code, string name, long count)
    {
        Code = code;
        Name = name ?? string.Empty;
        Count = count;
    }

    public int Code { get; }
    public string Name { get; }
    public long Count { get; }
}

public sealed class PointCloudSelectionInfo
{
    public PointCloudSelectionInfo(
        Guid id,
        string name,
        long pointCount,
        bool containsColors,
        bool containsPointValues,
        double minZ,
        double maxZ,
        IReadOnlyList<PointCloudClassificationCategory> classifications,
        double minX = double.NaN,
        double minY = double.NaN,
        double maxX = double.NaN,
        double maxY = double.NaN,
        long pageCount = 0)
    {
        Id = id;
        Name = name ?? string.Empty;
        PointCount = pointCount;
        ContainsColors = containsColors;
        ContainsPointValues = containsPointValues;
        MinZ = minZ;
        MaxZ = maxZ;
        // A null list becomes an empty array, so callers can iterate without a null check.
        Classifications = classifications ?? Array.Empty<PointCloudClassificationCategory>();
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
        // A negative page count is stored as 0.
        PageCount = Math.Max(0, pageCount);
    }

    public Guid Id { get; }
    public string Name { get; }
    public long PointCount { get; }
    public bool ContainsColors { get; }
    public bool ContainsPointValues { get; }
    public double MinZ { get; }
    public double MaxZ { get; }
    /// <summary>
    /// This is false when either value is NaN or infinite, or when they are inverted (MinZ 5, MaxZ
    /// 2). Equal values, as in a flat cloud, count as a range.
    /// </summary>
    public bool HasElevationRange
        => double.IsFinite(MinZ) && double.IsFinite(MaxZ) && MaxZ >= MinZ;
    public IReadOnlyList<PointCloudClassificationCategory> Classifications { get; }
    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public long PageCount { get; }
    /// <summary>
    /// Same rule as the elevation check, on both plan axes.
    /// </summary>
    public bool HasPlanBounds
        => double.IsFinite(MinX) && double.IsFinite(MinY) && double.IsFinite(MaxX) && double.IsFinite(MaxY)
        && MaxX >= MinX && MaxY >= MinY;
}
