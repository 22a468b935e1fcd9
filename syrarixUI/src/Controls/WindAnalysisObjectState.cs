/*
 * Holds the mutable display state of one wind analysis object: identity, name, mode, an optional
 * elevation with its unit, and visibility and selection bindings. The constructor arguments
 * override the bindings' initialiser defaults.
 */
using syrarix.Data;
using syrarix.UI.Core;
using System;

namespace syrarix.UI.Controls
{
    public sealed class WindAnalysisObjectState
    {
        public WindAnalysisObjectState(
            Guid id,
            string name,
            WindAnalysisObjectMode mode,
            bool isVisible,
            bool isSelected)
        {
            Id = id;
            Name = name;
            Mode = mode;
            IsVisible.Active = isVisible;
            IsSelected.Active = isSelected;
        }

        public Guid Id { get; }

        public string Name { get; set; }

        public WindAnalysisObjectMode Mode { get; set; }

        /// <summary>
        /// Null means no elevation is set; the constructor leaves it null.
        /// </summary>
        public double? Elevation { get; set; }

        public Unit ElevationUnit { get; set; } = Unit.Meter;

        public BooleanBinding IsVisible { get; } = new BooleanBinding { Active = true };

        public BooleanBinding IsSelected { get; } = new BooleanBinding();
    }
}
