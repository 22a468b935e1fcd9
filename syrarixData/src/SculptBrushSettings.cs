/*
 * Defines the default sculpt brush controls as bindings. Each settings instance creates its own
 * bindings, each with a range, a step and a starting value, so a view can bind to them and code
 * can read their current values.
 */
namespace syrarix.Data
{
    public sealed class SculptBrushSettings
    {
        public NumericalBinding Radius { get; } = new NumericalBinding
        {
            Name = "Radius",
            MinValue = 0.1,
            MaxValue = 100,
            Increment = 0.1,
            CurrentValue = 3,
        };

        public NumericalBinding Strength { get; } = new NumericalBinding
        {
            Name = "Strength",
            MinValue = 0,
            MaxValue = 1,
            Increment = 0.01,
            CurrentValue = 0.25,
        };

        /// <summary>
        /// Falloff cannot go below 0.05, unlike Strength, which can reach 0. It starts at the top
        /// of its range.
        /// </summary>
        public NumericalBinding Falloff { get; } = new NumericalBinding
        {
            Name = "Falloff",
            MinValue = 0.05,
            MaxValue = 1,
            Increment = 0.01,
            CurrentValue = 1,
        };

        /// <summary>
        /// Mode has no Name. It steps by whole numbers from 0 to 4, so it offers five choices and
        /// starts at the first.
        /// </summary>
        public NumericalBinding Mode { get; } = new NumericalBinding
        {
            MinValue = 0,
            MaxValue = 4,
            Increment = 1,
            CurrentValue = 0,
        };

        public BooleanBinding PreserveBoundary { get; } = new BooleanBinding
        {
            Active = true,
        };

        public BooleanBinding RemoveMaterial { get; } = new BooleanBinding
        {
            Active = false,
        };
    }
}
