/*
 * Lists three seat block states; None is zero and so is the default.
 */
namespace syrarix.Data.Interfaces
{
    public enum SeatBlock
    {
        None = 0,
        Claimable = 1,
        Locked = 2,
    }
}
