using System.Collections.Generic;

namespace syrarix.Core.GIS
{
    /// <summary>One building from the Overture buildings theme.</summary>
    internal readonly struct OvertureBuildingRecord
    {
        public string? Id { get; init; }
        /// <summary>
        /// The first ring is the exterior, and the coordinate order is longitude, then latitude.
        /// </summary>
        public List<List<(double Lon, double Lat)>>? Rings { get; init; }
        public double Height { get; init; }
        public int NumFloors { get; init; }
        public double MinHeight { get; init; }
        public string? RoofShape { get; init; }
        public double RoofHeight { get; init; }
        public double RoofDirection { get; init; }
        public string? RoofOrientation { get; init; }
    }
}
