/*
 * Lists three point cloud display modes with fixed explicit values.
 */
namespace syrarix.Data.Interfaces
{
    public enum PointCloudDisplayMode
    {
        Rgb = 0,
        Elevation = 1,
        Class = 2,
    }
}
