/*
 * Declares how callers read the selected point clouds and apply, clear or query a display
 * appearance for a list of point cloud ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace syrarix.Data.Interfaces
{
    public interface IPointCloudAdapter
    {
        IReadOnlyList<PointCloudSelectionInfo> GetSelectedPointClouds(bool includeClassifications = false);

        /// <summary>
        /// Mode, elevation gradient, class-to-color map, spacing and point size go in one call, and
        /// persist defaults to true.
        /// </summary>
        void SetActiveAppearance(
            IReadOnlyList<Guid> ids,
            PointCloudDisplayMode mode,
            GradientBinding elevationGradient,
            IReadOnlyDictionary<int, Color> classColors,
            double precisionSpacing,
            double pointSize,
            bool persist = true);
        void ClearActiveAppearance();
        PointCloudAppearanceInfo GetAppearance(IReadOnlyList<Guid> ids, IReadOnlyList<PointCloudClassificationCategory> classifications);
    }
}
