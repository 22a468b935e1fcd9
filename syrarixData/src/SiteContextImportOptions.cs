/*
 * Holds the choices for importing site context: which layers to include, lists of local files per
 * layer, tree survey plans, point clouds, land cover, the output projection and the terrain
 * simplification tolerance. A small immutable type reports import progress as a stage name with a
 * fraction.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data
{
    public sealed class SiteContextImportOptions
    {
        public const double DefaultTerrainSimplificationMaxErrorMeters = 0.05;
        public const double MinTerrainSimplificationMaxErrorMeters = 0.02;
        public const double MaxTerrainSimplificationMaxErrorMeters = 0.50;

        /// <summary>
        /// Returns a new instance on every read, so changing one copy never affects another.
        /// </summary>
        public static SiteContextImportOptions Default => new SiteContextImportOptions();

        public bool ClimateData { get; set; } = true;
        public bool Terrain { get; set; } = true;
        public bool Buildings { get; set; } = true;
        public bool Trees { get; set; } = true;
        public List<string> LocalTerrainFilePaths { get; set; } = new List<string>();
        public List<string> LocalBuildingFilePaths { get; set; } = new List<string>();
        public List<string> LocalTreeFilePaths { get; set; } = new List<string>();
        public List<TreeSurveyImportPlan> TreeSurveyPlans { get; set; } = new List<TreeSurveyImportPlan>();
        public List<string> PointCloudFilePaths { get; set; } = new List<string>();
        public bool PointClouds { get; set; }
        public bool LandCover { get; set; }
        public bool LandCoverAsModifiers { get; set; }
        public string LocalClimateFilePath { get; set; }
        public bool GeolocateImportedGeometry { get; set; }
        public double TerrainSimplificationMaxErrorMeters { get; set; } = DefaultTerrainSimplificationMaxErrorMeters;
        /// <summary>
        /// Keeps the stored value as given and clamps it only when read. For example, 0.01 reads as
        /// 0.02 and 0.8 reads as 0.50.
        /// </summary>
        public double ClampedTerrainSimplificationMaxErrorMeters =>
            Math.Clamp(
                TerrainSimplificationMaxErrorMeters,
                MinTerrainSimplificationMaxErrorMeters,
                MaxTerrainSimplificationMaxErrorMeters
            );
        /// <summary>
        /// Null unless a code is set.
        /// </summary>
        public int? OutputProjectionEpsgCode { get; set; }
        public int TreeSeason { get; set; }
        /// <summary>How the site's extent is chosen: a radius around its centre.</summary>
        public SiteBoundsStrategy BoundsStrategy { get; set; }
    }

    /// <summary>
    /// Radius is the only member and also the enum's default value, so BoundsStrategy is Radius
    /// unless something else is assigned.
    /// </summary>
    public enum SiteBoundsStrategy
    {
        Radius,
    }

    public sealed class SiteContextImportProgress
    {
        /// <summary>
        /// The value is clamped into 0..1. For example, 1.3 is stored as 1 and -0.2 as 0.
        /// </summary>
        public SiteContextImportProgress(string stage, double progress)
        {
            Stage = stage;
            Progress = Math.Clamp(progress, 0, 1);
        }

        public string Stage { get; }
        public double Progress { get; }
    }

}
