/*
 * Lists four vegetation modes, numbered zero to three explicitly.
 */
namespace syrarix.Data.Interfaces
{
    public enum VegetationMode
    {
        Point = 0,
        Line = 1,
        Area = 2,
        Group = 3,
    }
}
