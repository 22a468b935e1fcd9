/*
 * Lists fourteen land cover classes numbered in order from zero; None is last, so the default
 * value is Ground.
 */
namespace syrarix.Data.LandCover
{
    public enum LandCoverClass
    {
        Ground,
        Zoning,
        Bare,
        Green,
        Forest,
        Sports,
        Water,
        Parking,
        Pedestrian,
        Cycleway,
        Rail,
        Road,
        Building,
        None,
    }
}
