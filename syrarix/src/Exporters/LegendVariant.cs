namespace syrarix.Exporters
{
    /// <summary>
    /// Which rendering strategy a theme's legend uses.
    /// </summary>
    internal enum LegendVariant
    {
        /// <summary>
        /// Cases of the legend composer's strategy; None means no legend is drawn.
        /// </summary>
        NumericTicksFromStops,
        HardcodedSubLabels,
        StatsCategorySubLabels,
        ShadowTwoTone,
        None,
    }
}
