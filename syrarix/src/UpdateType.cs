using syrarix.Data;

namespace syrarix
{
    /// <summary>
    /// Ordered by cost, so a higher value means more work; code that compares or takes the max of
    /// two requests relies on this order.
    /// </summary>
    enum UpdateType
    {
        /// <summary>
        /// No update needed
        /// </summary>
        None = 0,

        /// <summary>
        /// Shallow update where we just need to redisplay
        /// </summary>
        Shallow = 1,

        /// <summary>
        /// Deep update, where geometry must be recalculated
        /// </summary>
        Deep = 2,
    }

    /// <summary>
    /// Result target for an interactive analysis bake.
    /// </summary>
    public enum AnalysisBakeTargetKind
    {
        /// <summary>
        /// Explicit values keep the meaning of stored or exchanged numbers fixed when members are
        /// reordered.
        /// </summary>
        Active = 0,
        SunHours = 1,
        Energy = 2,
        ShadowsSingle = 3,
        ShadowsMultiple = 4,
        WindDirection = 5,
        WindSpeedup = 6,
        WindComfort = 7,
        Microclimate = 8,
        Earthworks = 9,
        StormwaterDepth = 10,
        StormwaterVelocity = 11,
        Views = 12,
        Daylight = 13,
    }
}
