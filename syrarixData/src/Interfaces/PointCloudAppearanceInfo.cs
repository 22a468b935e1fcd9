/*
 * Holds point-cloud display settings as an immutable object. The constructor normalises its input:
 * it replaces missing gradients and colours and forces spacing and point size into usable values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using syrarix.Data;

namespace syrarix.Data.Interfaces;

public sealed class PointCloudAppearanceInfo
{
    public PointCloudAppearanceInfo(
        PointCloudDisplayMode mode,
        GradientBinding elevationGradient,
        IReadOnlyDictionary<int, Color> classColors,
        double precisionSpacing = 0,
        double pointSize = 0.5,
        bool hasPersistedAppearance = false,
        bool hasPersistedElevationGradient = false)
    {
        Mode = mode;
        // A null gradient becomes the default elevation gradient, and a null class-colour map
        // becomes an empty dictionary.
        ElevationGradient = elevationGradient ?? GradientDefaults.CreatePointCloudElevation();
        ClassColors = classColors ?? new Dictionary<int, Color>();
        // NaN, infinite, zero or negative spacing is stored as 0.
        PrecisionSpacing = double.IsFinite(precisionSpacing) && precisionSpacing > 0
            ? precisionSpacing
            : 0;
        // Valid sizes are clamped to 0.1 to 5.0: 10 becomes 5.0 and 0.05 becomes 0.1. NaN or -1
        // falls back to 0.5.
        PointSize = double.IsFinite(pointSize) && pointSize > 0
            ? Math.Clamp(pointSize, 0.1, 5.0)
            : 0.5;
        HasPersistedAppearance = hasPersistedAppearance;
        HasPersistedElevationGradient = hasPersistedElevationGradient;
    }

    public PointCloudDisplayMode Mode { get; }
    public GradientBinding ElevationGradient { get; }
    public IReadOnlyDictionary<int, Color> ClassColors { get; }
    public double PrecisionSpacing { get; }
    public double PointSize { get; }
    public bool HasPersistedAppearance { get; }
    public bool HasPersistedElevationGradient { get; }
}
